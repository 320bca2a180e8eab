using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class VerificationTests : IClassFixture<Servers> {
    readonly Servers servers;
    public VerificationTests(Servers servers) { this.servers = servers; }
    /// <summary>
    /// Matches what Identity returns for the registered board, so Verify's board check passes for
    /// the Proof defaults.
    /// </summary>
    static readonly Dictionary<string, object> identity = new Dictionary<string, object> { { "dna", Harness.Dna }, { "role", "RX" }, { "release", Harness.Release } };

    // 开始查验 in a window whose service.json points at the server stand-in in this mode
    void Verify(string mode, string board, Action<AuthForm> then) {
        // The configuration and board are set before the window opens, because the check reads
        // both when the button is clicked.
        Harness.Configure("{\"server\": \"" + servers.Start(mode) + "\"}");
        Harness.Board(board);
        Harness.Window(form => {
            Harness.Click(form, "开始查验");
            // The button is enabled again when the check ends, whether it passed or failed.
            Harness.WaitFor(() => Harness.Find<Button>(form, "开始查验").Enabled);
            then(form);
        });
    }

    static Dictionary<string, object> Receipt(byte[] payload) { return Program.Parse(Encoding.UTF8.GetString(payload)); }

    [Theory]
    [InlineData("staging", "联调认证通过")]
    [InlineData("production", "正版认证通过")]
    public void VerifyPassesWithRegisteredBoard(string mode, string result) {
        // Staging and production show different result labels. On success all four step labels
        // turn blue (22, 109, 178).
        Verify(mode, Harness.Registered, form => {
            Assert.NotNull(Harness.Find<Label>(form, result));
            Assert.NotNull(Harness.Find<Label>(form, "RX  ·  DNA  " + Harness.Dna));
            foreach (string step in new[] { "01  连接板卡", "02  发起查验", "03  读取应答", "04  官方核验" })
                Assert.Equal(Color.FromArgb(22, 109, 178), Harness.Find<Label>(form, step).ForeColor);
            Assert.True(Harness.Find<Button>(form, "查看官方记录").Enabled && Harness.Find<Button>(form, "保存验证回执").Enabled);
        });
    }

    [Fact]
    public void RecordOpensTheReceiptThatTheServerKeeps() {
        Verify("staging", Harness.Registered, form => {
            // Mono here cannot start xdg-open, so the window answers with its own 无法打开浏览器
            Harness.Click(form, "查看官方记录", dialog => dialog.Close());
            // Reads private fields by reflection to get the URL and proof the window keeps.
            string url = (string)typeof(AuthForm).GetField("recordUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            var proof = (Dictionary<string, object>)typeof(AuthForm).GetField("lastProof", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            byte[] payload = Convert.FromBase64String((string)proof["payload"]);
            // The URL is built from BaseUrl and the receipt_id inside the signed payload, and the
            // server returns exactly those payload bytes.
            Assert.Equal(Program.BaseUrl + "/api/aes-auth/receipt/" + Receipt(payload)["receipt_id"], url);
            using (var client = new WebClient()) Assert.Equal(payload, client.DownloadData(url));
        });
    }

    [Fact]
    public void SaveWritesTheProofToTheChosenFile() {
        string file = Path.Combine(Path.GetTempPath(), "alvonix-proof.json");
        // Deleting the file first means a file left by an earlier run cannot make the test pass.
        File.Delete(file);
        Verify("staging", Harness.Registered, form => Harness.Click(form, "保存验证回执", dialog => {
            // Fills the save dialog's file name box, found by its default file name.
            Harness.Find<ComboBox>(dialog, "kdma官方查验回执.json").Text = file;
            ((Button)dialog.AcceptButton).PerformClick();
        }));
        var proof = Program.Parse(File.ReadAllText(file));
        // The saved proof has exactly these two keys, in this order.
        Assert.Equal(new[] { "payload", "signature" }, proof.Keys.ToArray());
        Assert.Equal(Harness.Dna, Receipt(Convert.FromBase64String((string)proof["payload"]))["dna"]);
    }

    [Theory]
    [InlineData(Harness.Unregistered, "该设备或固件版本未登记，无法确认正版")]
    [InlineData(Harness.WrongKey, "AES 认证未通过：设备应答与登记密钥不匹配")]
    public void VerifyShowsWhyTheServerRefused(string board, string reason) {
        Verify("staging", board, form => {
            Assert.NotNull(Harness.Find<Label>(form, "暂时无法完成查验"));
            Assert.NotNull(Harness.Find<Label>(form, reason));
            Assert.False(Harness.Find<Button>(form, "查看官方记录").Enabled);
        });
    }

    [Fact]
    public void ValidateChallengeChecksSessionProtocolModeAndExpiry() {
        string binding = Program.Binding(Program.Random());
        Func<string, object, Dictionary<string, object>> challenge = (name, value) => {
            // The base challenge is valid, and each call replaces one field to test it.
            var result = new Dictionary<string, object> { { "protocol", 2 }, { "id", new string('1', 32) }, { "nonce", new string('2', 64) }, { "binding", binding }, { "mode", "staging" }, { "expires", Program.Now + 120 } };
            if (name != null) result[name] = value;
            return result;
        };
        Program.ValidateChallenge(challenge(null, null), binding);
        Program.ValidateChallenge(challenge("mode", "production"), binding);
        // A different binding, protocol 1, an unknown mode, and a short id or nonce all give the
        // same message.
        foreach (var bad in new[] { challenge("binding", Program.Binding(Program.Random())), challenge("protocol", 1), challenge("mode", "test"), challenge("id", "11"), challenge("nonce", "22") })
            Assert.Equal("服务器挑战与当前 AES 会话不符", Assert.Throws<Exception>(() => Program.ValidateChallenge(bad, binding)).Message);
        // These bracket the accepted window: expiry at Now is rejected, 120 s ahead passes, and
        // 181 s ahead is rejected.
        foreach (long expires in new[] { Program.Now, Program.Now + 181 })
            Assert.StartsWith("挑战已过期", Assert.Throws<Exception>(() => Program.ValidateChallenge(challenge("expires", expires), binding)).Message);
    }

    // a receipt for the registered board and challenge 11…1 with binding 33…3, changed by name/value pairs and signed
    static Dictionary<string, object> Proof(params object[] changes) {
        var receipt = new Dictionary<string, object> { { "purpose", "alvonix-aes-authenticity" }, { "protocol", 2 }, { "dna", Harness.Dna }, { "role", "RX" }, { "release", Harness.Release }, { "challenge", new string('1', 32) }, { "binding", new string('3', 64) }, { "receipt_id", new string('4', 32) }, { "iat", Program.Now }, { "exp", Program.Now + 600 }, { "mode", "staging" }, { "status", "staging_valid" } };
        // Name/value pairs override the defaults; for example, Proof("mode", "production",
        // "status", "verified") changes two fields.
        for (int i = 0; i < changes.Length; i += 2) receipt[(string)changes[i]] = changes[i + 1];
        byte[] payload = Encoding.UTF8.GetBytes(Program.Json.Serialize(receipt));
        return new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(Harness.Sign(payload)) } };
    }

    [Fact]
    public void VerifyChecksSignatureBoardChallengeTimeAndStatus() {
        var challenge = new Dictionary<string, object> { { "id", new string('1', 32) }, { "binding", new string('3', 64) }, { "mode", "staging" } };
        Func<Dictionary<string, object>, string> refusal = response => Assert.Throws<Exception>(() => Program.Verify(response, identity, challenge)).Message;

        Assert.Equal("staging_valid", Program.Verify(Proof(), identity, challenge)["status"]);
        var forged = Proof();
        // The forged signature is valid but covers different bytes, so it fails against this
        // payload.
        forged["signature"] = Convert.ToBase64String(Harness.Sign(Encoding.UTF8.GetBytes("{}")));
        Assert.Equal("服务器回执签名无效，当前无法验证", refusal(forged));
        Assert.Equal("回执与当前板卡不匹配", refusal(Proof("dna", Harness.UnregisteredDna)));
        Assert.Equal("回执与本次 AES 挑战不匹配", refusal(Proof("challenge", new string('5', 32))));
        Assert.Equal("回执与本次 AES 挑战不匹配", refusal(Proof("binding", new string('5', 64))));
        // iat 121 s in the past and exp 599 s ahead are both rejected, while the default 600 s
        // expiry passes.
        Assert.StartsWith("回执时间无效", refusal(Proof("iat", Program.Now - 121)));
        Assert.StartsWith("回执时间无效", refusal(Proof("exp", Program.Now + 599)));
        // The mode and status here agree with each other, so only the mode mismatch triggers. The
        // next line shows that a staging receipt marked verified is invalid.
        Assert.Equal("回执模式与本次挑战不匹配", refusal(Proof("mode", "production", "status", "verified")));
        Assert.Equal("回执状态无效", refusal(Proof("status", "verified")));
        // In production mode the pairing reverses: verified passes and staging_valid is refused.
        challenge["mode"] = "production";
        Assert.Equal("verified", Program.Verify(Proof("mode", "production", "status", "verified"), identity, challenge)["status"]);
        Assert.Equal("回执状态无效", refusal(Proof("mode", "production")));
    }

    [Fact]
    public void ApiMapsServerAnswersToMessages() {
        Harness.Configure("{\"server\": \"" + servers.Start("staging") + "\"}");
        string session = Program.Random();
        Func<string, Dictionary<string, object>, string> refusal = (path, body) => Assert.Throws<Exception>(() => Program.Api(path, body)).Message;
        // Copies the identity, then sets the given DNA and the session for this test.
        Func<string, Dictionary<string, object>> board = dna => new Dictionary<string, object>(identity) { ["dna"] = dna, ["session"] = session };

        Assert.Equal("该设备或固件版本未登记，无法确认正版", refusal("challenge", board(Harness.UnregisteredDna)));
        Assert.Equal("该设备的认证授权已撤销", refusal("challenge", board("89ABCDEF0123456789ABCDEF")));
        Assert.Equal("服务器拒绝了本次请求，请检查部署配置", refusal("challenge", board("not hex")));
        var challenge = Program.Api("challenge", board(Harness.Dna));
        var answer = new Dictionary<string, object> { { "id", challenge["id"] }, { "session", session }, { "response", new string('0', 32) } };
        // An all-zero response fails the AES check, and sending the same answer again shows a
        // challenge can be used only once.
        Assert.Equal("AES 认证未通过：设备应答与登记密钥不匹配", refusal("verify", answer));
        Assert.Equal("挑战已使用或过期，请重新验证", refusal("verify", answer));

        string server = Program.BaseUrl;
        // An unknown path gives the not-deployed message, and port 1 gives the connection failure.
        // BaseUrl is restored afterwards.
        Program.BaseUrl = server + "/missing";
        Assert.Equal("AES 验真服务尚未部署，请先完成管理端配置", refusal("challenge", board(Harness.Dna)));
        Program.BaseUrl = "https://localhost:1";
        Assert.Equal("无法连接验真服务器，请检查网络或稍后重试", refusal("challenge", board(Harness.Dna)));
        Program.BaseUrl = server;
    }
}
