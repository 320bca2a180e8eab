using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    [Fact]
    public void MainWindowOpensWaitingWithLogoAndButtons() {
        // With no service.json, the window opens with no configuration error.
        Harness.Configure(null);
        Harness.Window(form => {
            Assert.Equal("ALVONIX 官方真伪查验", form.Text);
            // The logo is the only PictureBox with empty text, and it is 145×45.
            Assert.Equal(new Size(145, 45), Harness.Find<PictureBox>(form, "").Image.Size);
            Assert.NotNull(Harness.Find<Label>(form, "等待开始验证"));
            Assert.True(Harness.Find<Button>(form, "开始查验").Enabled);
            Assert.False(Harness.Find<Button>(form, "查看官方记录").Enabled);
            Assert.False(Harness.Find<Button>(form, "保存验证回执").Enabled);
        });
    }

    [Fact]
    public void PreviewSavesPictureOfTheWindowAndEnds() {
        string file = Path.Combine(Path.GetTempPath(), "alvonix-preview.png"), output;
        File.Delete(file);
        Assert.Equal(0, Harness.Run(out output, "--preview", file));
        using (var picture = new Bitmap(file)) {
            Assert.True(picture.Width >= 960 && picture.Height >= 656);
            // The pixel 20 px above the bottom centre must show the window's background colour
            // 247,248,250.
            Assert.Equal(Color.FromArgb(247, 248, 250).ToArgb(), picture.GetPixel(picture.Width / 2, picture.Height - 20).ToArgb());
        }
    }

    [Fact]
    public void ServiceJsonChoosesServerOrLeavesConfigurationError() {
        string before = Program.BaseUrl;
        Harness.Configure(null);
        Assert.Null(Program.ConfigurationError);
        // A missing file leaves BaseUrl as it was.
        Assert.Equal(before, Program.BaseUrl);

        Harness.Configure("{\"server\": \"https://localhost:8443/\"}");
        Assert.Null(Program.ConfigurationError);
        // The trailing slash is dropped.
        Assert.Equal("https://localhost:8443", Program.BaseUrl);

        // Refused: plain http, a path, a query, user info, a fragment, and text that is not a URL.
        foreach (string bad in new[] { "http://localhost/", "https://localhost/api", "https://localhost/?a=1", "https://user@localhost/", "https://localhost/#top", "not a url" }) {
            Harness.Configure("{\"server\": \"" + bad + "\"}");
            Assert.Equal("服务器配置错误：官方服务配置无效，请联系官方核实", Program.ConfigurationError);
        }
        Harness.Configure("{\"address\": \"https://localhost/\"}");
        Assert.Equal("服务器配置错误：响应缺少字段：server", Program.ConfigurationError);
        // The 4096-character pad puts the file over the size limit.
        Harness.Configure("{\"server\": \"https://localhost/\", \"pad\": \"" + new string('x', 4096) + "\"}");
        Assert.Equal("服务器配置错误：配置文件过大", Program.ConfigurationError);
    }

    [Fact]
    public void BadServiceJsonShowsConfigurationErrorAndVerifyFails() {
        Harness.Configure("{\"server\": \"http://localhost:8443/\"}");
        Harness.Window(form => {
            // The window opens already showing the configuration error, and the check then fails.
            var status = Harness.Find<Label>(form, "官方服务配置有误");
            Harness.Click(form, "开始查验");
            Harness.WaitFor(() => status.Text != "正在验证…");
            Assert.Equal("暂时无法完成查验", status.Text);
            Assert.NotNull(Harness.Find<Label>(form, "服务器配置错误：官方服务配置无效，请联系官方核实"));
        });
        // The file is removed so later tests do not inherit the bad configuration.
        Harness.Configure(null);
    }
}
