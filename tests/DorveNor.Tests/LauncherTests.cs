using Xunit;

namespace DorveNor.Tests;

public class LauncherTests
{
    static LauncherTests()
    {
        Environment.SetEnvironmentVariable("DORVENOR_API", "http://127.0.0.1:18361");
        Environment.SetEnvironmentVariable("DORVENOR_DOWNLOAD", "http://127.0.0.1:18361");
    }

    [Fact]
    public void StartsAsTheProgramStartsItAndCloses() => Ui.Run(() =>
    {
        using var launcher = new Launcher();
        Form1 form = launcher.Form;
        Assert.Equal(new Size(1280, 800), form.ClientSize);
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        Assert.Equal(6, form.Controls.OfType<TextBox>().Count());
        foreach (string text in new[] { "LOGIN", "CREATE ACCOUNT", "PLAY", "INSTALL", "REPAIR", "UPDATE", "HD GRAPHICS" })
            Assert.True(launcher.Button(text).Visible);
        form.Close();
        Assert.True(form.IsDisposed);
    });
}
