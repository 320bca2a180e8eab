using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

public class BoardTests {
    /// <summary>
    /// Only dna varies between tests, so a mismatch test changes nothing else. The nonce is 64 '2's
    /// and the binding 64 '3's, which yield the 0x22222222 and 0x33333333 words checked further
    /// down.
    /// </summary>
    static Dictionary<string, object> Challenge(string dna) {
        return new Dictionary<string, object> { { "dna", dna }, { "role", "RX" }, { "release", Harness.Release }, { "id", "00112233445566778899aabbccddeeff" }, { "nonce", new string('2', 64) }, { "binding", new string('3', 64) } };
    }

    static int Respond(Dictionary<string, object> challenge, out string output) {
        // The challenge travels as base64 of its JSON because Harness.Run joins arguments with
        // plain spaces and no quoting. Base64 keeps it one argument.
        return Harness.Run(out output, "--respond", Convert.ToBase64String(Encoding.UTF8.GetBytes(Program.Json.Serialize(challenge))));
    }

    [Fact]
    public void InspectPrintsBoardIdentityOrTheMissingBoardError() {
        string output;
        Harness.Board(Harness.Registered);
        Assert.Equal(0, Harness.Run(out output, "--inspect"));
        Assert.Equal("{\"dna\":\"" + Harness.Dna + "\",\"role\":\"RX\",\"release\":\"" + Harness.Release + "\"}", output.Trim());

        Harness.Board(null);
        // A missing board exits with 2 and prints a JSON object whose "error" field carries the
        // message.
        Assert.Equal(2, Harness.Run(out output, "--inspect"));
        Assert.StartsWith("没有检测到 RX 驱动接口", Program.Text(Program.Parse(output), "error"));
    }

    [Fact]
    public void RespondAnswersWithAesCmacOfTheChallenge() {
        string output;
        Harness.Board(Harness.Registered);
        Assert.Equal(0, Respond(Challenge(Harness.Dna), out output));
        var answer = Program.Parse(output);
        Assert.Equal(Harness.Dna, answer["dna"]);
        // AES-128-CMAC of id ‖ nonce ‖ binding under key 000102…0f, computed apart from the board
        Assert.Equal("90fdb93ee227093a50b0863c024bc4ba", answer["response"]);
    }

    [Fact]
    public void RespondRefusesChallengeForAnotherBoard() {
        string output;
        Harness.Board(Harness.Registered);
        // The board is registered but the challenge names another DNA. It is refused with exit 2
        // before any answer.
        Assert.Equal(2, Respond(Challenge(Harness.UnregisteredDna), out output));
        Assert.Equal("设备身份与本次挑战不匹配，请重新验证", Program.Text(Program.Parse(output), "error"));
    }

    [Fact]
    public void RequireStartedNamesEachProblem() {
        // Of the calls here, only a zero first argument, status 8 and a last argument of 1 pass. A
        // nonzero first argument means the status could not be read.
        AuthDevice.RequireStarted(0, 8, 0, 1);
        Assert.Equal("无法读取 RX 设备状态，未继续访问板卡", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireStarted(1, 8, 0, 1)).Message);
        Assert.Contains("错误 10", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireStarted(0, 0x400, 10, 1)).Message);
        Assert.Contains("已被禁用（错误 22）", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireStarted(0, 0x400, 22, 1)).Message);
        Assert.Contains("设备状态异常（错误 43）", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireStarted(0, 0x408, 43, 1)).Message);
        // Each pair is the status and the last argument. Status without the 8 bit, or a last
        // argument other than 1, reads as not started.
        foreach (var state in new[] { new[] { 0, 1 }, new[] { 8, 0 }, new[] { 8, 5 } })
            Assert.StartsWith("RX 驱动接口尚未启动", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireStarted(0, (uint)state[0], 0, state[1])).Message);
    }

    [Fact]
    public void RequireProtocolAcceptsOnlyAesCmacVersion2() {
        // Only this pair passes. Another first word means no compatible interface, version
        // 0x00010000 is the older HMAC firmware, and any other version, even 0x00020001, is
        // unsupported.
        AuthDevice.RequireProtocol(0x4B444D41u, 0x00020000u);
        Assert.StartsWith("当前固件没有兼容的认证接口", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireProtocol(0x4B444D42u, 0x00020000u)).Message);
        Assert.StartsWith("检测到旧版 HMAC 认证固件", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireProtocol(0x4B444D41u, 0x00010000u)).Message);
        Assert.StartsWith("认证协议版本不受支持", Assert.Throws<InvalidOperationException>(() => AuthDevice.RequireProtocol(0x4B444D41u, 0x00020001u)).Message);
    }

    [Fact]
    public void AuthPageAccessStopsAtRegisterEdges() {
        foreach (int offset in new[] { 0, 4, 8, 96, 108, 128, 136, 144, 176 }) Assert.True(AuthDevice.CanRead(offset), "read " + offset);
        // Offsets 12, 16 and 92 can be written but not read. Offsets 8 and 96 can be read but not
        // written.
        foreach (int offset in new[] { 12, 16, 92, 94, 112, 124, 140, 180 }) Assert.False(AuthDevice.CanRead(offset), "read " + offset);
        // Offset 12 accepts only the values 1 and 2. Offsets 16 and 92 accept 7.
        Assert.True(AuthDevice.CanWrite(12, 1) && AuthDevice.CanWrite(12, 2) && AuthDevice.CanWrite(16, 7) && AuthDevice.CanWrite(92, 7));
        Assert.False(AuthDevice.CanWrite(12, 0) || AuthDevice.CanWrite(12, 3) || AuthDevice.CanWrite(8, 1) || AuthDevice.CanWrite(96, 0) || AuthDevice.CanWrite(18, 0));
    }

    [Fact]
    public void EncodeChallengeChecksFieldsAndKeepsWordOrder() {
        // The identity DNA is lowercased while the challenge keeps uppercase. EncodeChallenge must
        // still accept it, so the DNA comparison ignores case.
        var identity = new Dictionary<string, object> { { "dna", Harness.Dna.ToLowerInvariant() }, { "role", "RX" }, { "release", Harness.Release } };
        uint[] words = AuthDevice.EncodeChallenge(Challenge(Harness.Dna), identity);
        // The 16-byte id becomes four big-endian words, e.g. bytes 00 11 22 33 give 0x00112233.
        // The nonce follows from word 4.
        Assert.Equal(new uint[] { 0x00112233, 0x44556677, 0x8899aabb, 0xccddeeff, 0x22222222 }, new ArraySegment<uint>(words, 0, 5));
        Assert.Equal(0x33333333u, words[19]);
        foreach (var field in new[] { "id", "nonce", "binding", "dna", "release" }) {
            var challenge = Challenge(Harness.Dna);
            // Dropping the first character and appending 'g' keeps the length but adds a non-hex
            // character. Only the hex check can fail, and the message names the field.
            challenge[field] = ((string)challenge[field]).Substring(1) + "g";
            Assert.Equal("服务器挑战字段格式无效：" + field, Assert.Throws<InvalidOperationException>(() => AuthDevice.EncodeChallenge(challenge, identity)).Message);
        }
    }

    [Fact]
    public void ValidateIdentityAcceptsOnlyRxIdentities() {
        Program.ValidateIdentity(new Dictionary<string, object> { { "dna", Harness.Dna }, { "role", "RX" }, { "release", Harness.Release } });
        // Each row breaks one field: a three-character DNA, role TX, and a two-character release.
        foreach (var bad in new[] { new[] { "ABC", "RX", Harness.Release }, new[] { Harness.Dna, "TX", Harness.Release }, new[] { Harness.Dna, "RX", "ab" } })
            Assert.Equal("板卡身份格式无效，当前客户端仅支持 RX", Assert.Throws<Exception>(() => Program.ValidateIdentity(new Dictionary<string, object> { { "dna", bad[0] }, { "role", bad[1] }, { "release", bad[2] } })).Message);
    }

    [Fact]
    public void ReadDeviceTurnsFailureIntoDeviceReadException() {
        Harness.Board(null);
        var error = Assert.Throws<DeviceReadException>(() => Program.ReadDevice(null));
        // The board error is kept as the inner exception, so its original message survives.
        Assert.StartsWith("没有检测到 RX 驱动接口", error.InnerException.Message);
    }
}
