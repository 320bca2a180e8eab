/*
 * Shows a fixed-size window that runs a four-stage authenticity check of a PCIe board against an
 * online service and reports the outcome. The verify button calls Run, which resets the UI and
 * then, on a worker thread, reads the device identity, asks the service for a challenge tied to a
 * fresh session, has the device answer it and submits that answer for verification. Stage and
 * SafeUi carry progress back to the UI thread. On success the record and export buttons are
 * enabled, and SaveProof writes the last service reply as JSON. When a preview path is given, the
 * form instead saves an image of itself and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class AuthForm : Form
{
    private readonly Color ink = Color.FromArgb(24, 43, 64);
    private readonly Color blue = Color.FromArgb(22, 109, 178);
    private readonly Color muted = Color.FromArgb(83, 104, 125);
    private Label status;
    private Label detail;
    private Label dna;
    private Label foot;
    private Label[] steps;
    private Button verify;
    private Button record;
    private Button export;
    private string recordUrl;
    /// <summary>
    /// Raw reply from the verify call. It is assigned on the worker thread only after
    /// Program.Verify returns without throwing, and cleared at the start of every Run, so export
    /// only ever saves the latest successful proof.
    /// </summary>
    private Dictionary<string, object> lastProof;

    internal AuthForm(string preview)
    {
        Text = "ALVONIX 官方真伪查验";
        ClientSize = new Size(960, 656);
        // Pinning the minimum and maximum to the size just set keeps the window fixed, so the
        // absolute control coordinates below stay valid.
        MinimumSize = Size;
        MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 11);
        BackColor = Color.FromArgb(247, 248, 250);
        ForeColor = ink;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var logo = new PictureBox { Location = new Point(32, 24), Size = new Size(145, 45), SizeMode = PictureBoxSizeMode.Zoom };
        // Image.FromStream needs its stream to stay open for the life of the image, so a separate
        // Bitmap copy is kept and both the stream and the source image can be disposed.
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))
        using (var image = Image.FromStream(source))
            logo.Image = new Bitmap(image);
        Controls.Add(logo);
        Controls.Add(Label("ALVONIX 官方真伪查验", 224, 23, 704, 37, 18, ink, true));
        Controls.Add(Label("PCIe RX 板卡  ·  官方在线查验", 224, 67, 704, 24, 11, muted, false));

        var panel = new Panel { Location = new Point(32, 120), Size = new Size(896, 256), BackColor = Color.White };
        Controls.Add(panel);
        panel.Controls.Add(Label("验证结果", 24, 20, 300, 24, 11, muted, false));
        status = Label("等待开始验证", 24, 56, 848, 56, 24, ink, true);
        panel.Controls.Add(status);
        detail = Label("连接 RX 板卡并安装官方驱动后，点击下方按钮。\r\n请使用支持官方查验功能的板卡固件。", 24, 120, 848, 64, 11, muted, false);
        panel.Controls.Add(detail);
        dna = Label("设备 DNA  —", 24, 208, 848, 26, 11, ink, false);
        dna.Font = new Font("Consolas", 11);
        panel.Controls.Add(dna);

        // Step labels are spaced 224 px apart at x = 32 + 224*i, so the fourth starts at 704 and
        // ends at 920, inside the 960-wide client area.
        steps = new Label[4];
        string[] names = { "01  连接板卡", "02  发起查验", "03  读取应答", "04  官方核验" };
        for (int i = 0; i < steps.Length; i++)
        {
            steps[i] = Label(names[i], 32 + i * 224, 400, 216, 31, 11, muted, false);
            Controls.Add(steps[i]);
        }

        verify = new Button { Text = "开始查验", Location = new Point(32, 456), Size = new Size(280, 48), BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        verify.FlatAppearance.BorderSize = 0;
        verify.Click += async (s, e) => await Run();
        Controls.Add(verify);
        record = new Button { Text = "查看官方记录", Location = new Point(328, 456), Size = new Size(280, 48), Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        record.FlatAppearance.BorderColor = Color.FromArgb(211, 224, 237);
        record.Click += (s, e) =>
        {
            try { Process.Start(new ProcessStartInfo(recordUrl) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "无法打开浏览器", "提示"); }
        };
        Controls.Add(record);
        export = new Button { Text = "保存验证回执", Location = new Point(624, 456), Size = new Size(304, 48), Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        export.FlatAppearance.BorderColor = Color.FromArgb(211, 224, 237);
        export.Click += (s, e) => SaveProof();
        Controls.Add(export);
        Controls.Add(Label("查验遇到问题，请联系官方核实。", 32, 528, 896, 24, 11, muted, false));
        foot = Label("当前为联调版本  ·  正式查验须完成板卡固件接入和设备登记。", 32, 576, 896, 32, 10, muted, false);
        Controls.Add(foot);
        // A configuration error is shown at once, but the verify button stays enabled; Run
        // rethrows the error text so ShowFailure reports it.
        if (Program.ConfigurationError != null) { status.Text = "官方服务配置有误"; detail.Text = "请联系官方核实。"; }
        Shown += async (s, e) =>
        {
            if (preview != null)
            {
                foot.Text = "界面预览 · 未访问板卡或执行验真";
                // Awaiting yields to the message loop so pending painting can run before the
                // window is captured.
                await Task.Delay(150);
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(Point.Empty, Size));
                    bmp.Save(preview);
                }
                Close();
            }
        };
    }

    private Label Label(string text, int x, int y, int w, int h, int size, Color color, bool bold)
    {
        return new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color };
    }

    private void SafeUi(Action action)
    {
        // Updates are dropped before the handle exists or after disposal. Because BeginInvoke is
        // queued, the check is repeated inside the delegate in case the form closed meanwhile. An
        // InvalidOperationException from a handle destroyed between the check and the call is
        // swallowed.
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke((Action)(() => { if (!IsDisposed && !Disposing) action(); })); }
        catch (InvalidOperationException) { }
    }

    private void Stage(int stage, string text)
    {
        SafeUi(() =>
        {
            // Every step up to and including the current one is highlighted; for example, Stage(2,
            // ...) colours steps 0, 1 and 2 blue and leaves step 3 muted.
            for (int i = 0; i < steps.Length; i++) steps[i].ForeColor = i <= stage ? blue : muted;
            detail.Text = text;
        });
    }

    /// <summary>
    /// Writes to controls directly, so it must run on the UI thread; Run calls it after the await
    /// has resumed there.
    /// </summary>
    internal void ShowFailure(Exception error)
    {
        status.ForeColor = Color.FromArgb(180, 61, 53);
        if (error is DeviceReadException)
        {
            status.Text = "未通过官方真伪查验";
            detail.Text = "请联系官方核实。\r\n板卡信息读取失败，请检查驱动及连接后重试。";
        }
        else
        {
            status.Text = "暂时无法完成查验";
            // The full base URL is replaced before its bare host, so the whole address is masked
            // rather than being split by the host replacement.
            detail.Text = error.Message.Replace(Program.BaseUrl, "官方服务").Replace(new Uri(Program.BaseUrl).Host, "官方服务");
        }
    }

    private async Task Run()
    {
        verify.Enabled = false;
        record.Enabled = false;
        export.Enabled = false;
        // Clearing these before the work starts means a failed run leaves nothing to open or
        // export.
        lastProof = null;
        recordUrl = null;
        status.Text = "正在验证…";
        status.ForeColor = blue;
        dna.Text = "设备 DNA  —";
        foreach (var item in steps) item.ForeColor = muted;
        try
        {
            if (Program.ConfigurationError != null) throw new Exception(Program.ConfigurationError);
            // Runs off the UI thread and touches controls only through Stage and SafeUi. The
            // challenge must pass ValidateChallenge against the session-derived binding before the
            // device is asked to answer it.
            Func<Dictionary<string, object>> work = () => {
                Stage(0, "正在连接 PCIe 板卡并读取身份信息。");
                var identity = Program.ReadDevice(null);
                SafeUi(() => dna.Text = "RX  ·  DNA  " + Program.Text(identity, "dna"));
                string session = Program.Random();
                string binding = Program.Binding(session);
                Stage(1, "正在发起本次官方查验。");
                var challenge = Program.Api("challenge", new Dictionary<string, object>(identity) { { "session", session } });
                Program.ValidateChallenge(challenge, binding);
                // The device read and Program.Verify both receive the challenge with these
                // identity fields merged in.
                challenge["dna"] = identity["dna"]; challenge["role"] = identity["role"]; challenge["release"] = identity["release"];
                Stage(2, "正在读取板卡认证应答，请保持连接。");
                var response = Program.ReadDevice(challenge);
                Stage(3, "正在核验应答和官方签名回执。");
                // The verify request carries only the challenge id, the same session and the
                // device's response field.
                var proof = Program.Api("verify", new Dictionary<string, object> { { "id", challenge["id"] }, { "session", session }, { "response", response["response"] } });
                var verified = Program.Verify(proof, identity, challenge);
                lastProof = proof;
                return verified;
            };
            var result = await Task.Run(work);
            // The form may have been closed while the worker ran, so nothing is updated then.
            if (IsDisposed || Disposing) return;
            // Any mode other than "production", including a missing one, is reported as the
            // non-production result.
            if (Program.Text(result, "mode") == "production")
            {
                status.Text = "正版认证通过";
                status.ForeColor = Color.FromArgb(18, 132, 88);
                detail.Text = "本次板卡认证应答和官方签名均已通过。\r\n可打开官方记录，核对本次查验结果。";
            }
            else
            {
                status.Text = "联调认证通过";
                status.ForeColor = blue;
                detail.Text = "本次查验成功，官方服务处于联调模式。\r\n该结果不是正式正版结论。";
            }
            // The receipt link is the base URL plus a fixed path and the receipt_id from the
            // verified result; the record button opens it through the shell.
            recordUrl = Program.BaseUrl + "/api/aes-auth/receipt/" + Program.Text(result, "receipt_id");
            record.Enabled = true;
            export.Enabled = true;
        }
        catch (Exception error) { if (!IsDisposed && !Disposing) ShowFailure(error); }
        finally { if (!IsDisposed && !Disposing) verify.Enabled = true; }
    }

    private void SaveProof()
    {
        if (lastProof == null) return;
        using (var dialog = new SaveFileDialog { Filter = "验证回执 (*.json)|*.json", FileName = "kdma官方查验回执.json" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // UTF8Encoding(false) writes the JSON without a byte-order mark; any write error is
            // shown to the user instead of being thrown.
            try { File.WriteAllText(dialog.FileName, Program.Json.Serialize(lastProof), new UTF8Encoding(false)); }
            catch (Exception error) { MessageBox.Show(this, "保存失败：" + error.Message, "提示"); }
        }
    }
}
