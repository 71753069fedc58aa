using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DorveNor.Stubs;
using Xunit;

namespace DorveNor.Tests;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// Url is set in the static constructor; Content is one folder shared by every test and emptied
    /// in each instance constructor.
    /// </summary>
    private static readonly string Url, Content = Path.Combine(Path.GetTempPath(), "dorvenor-tests-content");
    /// <summary>
    /// One server for the whole class, so its status and used invite codes carry over between
    /// tests.
    /// </summary>
    private static readonly RealmServer Server;
    private readonly string root = Path.Combine(Path.GetTempPath(), "dorvenor-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string install, settings;

    /// <summary>
    /// The port is found by letting the OS assign a free one to a throwaway listener, then released
    /// for the server to take. The environment variables are set before any Launcher exists, so
    /// every launcher in these tests talks to this server.
    /// </summary>
    static LauncherTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("DORVENOR_API", Url);
        Environment.SetEnvironmentVariable("DORVENOR_DOWNLOAD", Url);
        Server = new RealmServer(Url, Content, "READY", new[] { "INVITE1" });
    }

    /// <summary>
    /// xUnit builds a new instance per test, so this runs before each test.
    /// </summary>
    public LauncherTests()
    {
        // Each test has its own LocalApplicationData (XDG_DATA_HOME under Mono) and content.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        settings = Path.Combine(root, "data", "DorveNor");
        install = Path.Combine(root, "Selbevo");
        // Deleting the shared content here means a file served by one test is never seen by the
        // next.
        if (Directory.Exists(Content)) Directory.Delete(Content, true);
        // The default launcher manifest carries only a version and no download url; the
        // self-update test overrides it.
        Serve("launcher-manifest.json", "{\"version\":\"1.0.6\"}");
        // A test may leave the static server OFFLINE; each test starts with it READY.
        Server.Status = "READY";
    }

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    private static void Serve(string path, string text) => Write(Path.Combine(Content, path), text);

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Uppercase hex without dashes: BitConverter gives "AB-CD-…", and Replace turns that into
    /// "ABCD…".
    /// </summary>
    private static string Sha(string text) => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");

    /// <summary>Serves manifest.json listing these files, each served under files/.</summary>
    private static void ServeManifest(params (string Path, string Text)[] files)
    {
        // "../" is stripped only from the served location, so ../escape.txt is served as
        // files/escape.txt while the manifest still lists ../escape.txt for the launcher to judge.
        foreach (var file in files) Serve("files/" + file.Path.Replace("../", ""), file.Text);
        // The JSON is built by string concatenation, so paths and texts passed here must not
        // contain quotes or backslashes. Doubled braces in the interpolated string are literal
        // braces.
        Serve("manifest.json", "{\"manifestVersion\":1,\"requiredFiles\":[" + string.Join(",", files.Select(f =>
            $"{{\"path\":\"{f.Path}\",\"url\":\"{Url}/files/{f.Path.Replace("../", "")}\",\"sha256\":\"{Sha(f.Text)}\"}}")) + "]}");
    }

    /// <summary>An installed client, as the install dialog leaves it.</summary>
    private void Installed(params (string Path, string Text)[] files)
    {
        Write(Path.Combine(install, "Wow.exe"), "client");
        foreach (var file in files) Write(Path.Combine(install, file.Path), file.Text);
        // JsonSerializer quotes the path and escapes any backslashes in it.
        Write(Path.Combine(settings, "install.json"), "{\"InstallPath\":" + System.Text.Json.JsonSerializer.Serialize(install) + "}");
    }

    /// <summary>HD on, laid out as EnableHdAsync leaves it: common.MPQ backed up, two files added.</summary>
    private void HdOn()
    {
        // The backup holds "common", which AssertHdOff expects back in Data once HD is off.
        Write(Path.Combine(install, ".selbevo", "hd-backup", "Data", "common.MPQ"), "common");
        Write(Path.Combine(install, "Data", "common.MPQ"), "hd common");
        Write(Path.Combine(install, "Data", "patch-hd.MPQ"), "hd textures");
        Write(Path.Combine(install, "Selbevo-HD.exe"), "hd client");
        // The state lists the two created files and the one backed-up file, in the layout the
        // launcher's HD removal reads.
        Write(Path.Combine(install, ".selbevo", "hd-state.json"),
            "{\"Version\":\"1.0.0\",\"CreatedFiles\":[\"Selbevo-HD.exe\",\"Data/patch-hd.MPQ\"],\"BackedUpFiles\":[\"Data/common.MPQ\"]}");
    }

    private void AssertHdOff(Launcher launcher)
    {
        Assert.Equal("common", File.ReadAllText(Path.Combine(install, "Data", "common.MPQ")));
        Assert.False(File.Exists(Path.Combine(install, "Data", "patch-hd.MPQ")) || File.Exists(Path.Combine(install, "Selbevo-HD.exe")));
        Assert.False(File.Exists(Path.Combine(install, ".selbevo", "hd-state.json")));
        // While HD is on, the button reads DISABLE HD; finding HD GRAPHICS again proves the form
        // was refreshed.
        Assert.Equal("HD GRAPHICS", launcher.Button("HD GRAPHICS").Text);
    }

    [Fact]
    public void StartsAsTheProgramStartsItAndCloses() => Ui.Run(() =>
    {
        using var launcher = new Launcher();
        Form1 form = launcher.Form;
        Assert.Equal(new Size(1280, 800), form.ClientSize);
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        // Six text boxes: the two login boxes and the four registration boxes addressed by
        // position in the other tests.
        Assert.Equal(6, form.Controls.OfType<TextBox>().Count());
        foreach (string text in new[] { "LOGIN", "CREATE ACCOUNT", "PLAY", "INSTALL", "REPAIR", "UPDATE", "HD GRAPHICS" })
            Assert.True(launcher.Button(text).Visible);
        Assert.Empty(launcher.Messages);
        form.Close();
        // Closing a form shown modelessly disposes it, so this checks that Close ends the form
        // rather than hiding it.
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void StatusEnablesLoginAndPlayOnlyWhileTheRealmIsReady() => Ui.Run(() =>
    {
        using var launcher = new Launcher();
        Assert.True(launcher.Button("LOGIN").Enabled && launcher.Button("PLAY").Enabled);
        Server.Status = "OFFLINE";
        // The generous timeout allows for at least one status poll to see OFFLINE.
        launcher.Until(() => !launcher.Button("PLAY").Enabled, 20);
        Assert.False(launcher.Button("LOGIN").Enabled);
    });

    [Fact]
    public void CreateAccountChecksTheFormThenShowsTheServersAnswer() => Ui.Run(() =>
    {
        // Boxes are found by the point their bounds contain. The boxes at 445 and 505 both get the
        // same password so that they match.
        void Register(Launcher launcher, string user, string invite)
        {
            launcher.At<TextBox>(725, 385).Text = user;
            launcher.At<TextBox>(725, 445).Text = launcher.At<TextBox>(725, 505).Text = "secret1";
            launcher.At<TextBox>(725, 565).Text = invite;
            launcher.Button("CREATE ACCOUNT").PerformClick();
        }
        using (var launcher = new Launcher())
        {
            Label status = launcher.Form.Controls.OfType<Label>().Single();
            // "ab" is two characters, so the form rejects it before any request; the server then
            // has no account "ab".
            Register(launcher, "ab", "INVITE1");
            Assert.Equal("Username must be 3-16 characters.", status.Text);
            Register(launcher, "hero1", "INVITE1");
            // The form has exactly one Label, used for the registration result.
            launcher.Until(() => status.Text == "Account created! You can now play.");
            Assert.False(launcher.At<TextBox>(725, 385).Enabled);
            Assert.True(Server.HasAccount("hero1", "secret1"));
            Assert.False(Server.HasAccount("ab", "secret1"));
        }
        // A second launcher reuses INVITE1. The stub removes an invite on first use, so the
        // server's refusal must reach the label.
        using (var launcher = new Launcher())
        {
            Register(launcher, "hero2", "INVITE1");
            Label status = launcher.Form.Controls.OfType<Label>().Single();
            launcher.Until(() => status.Text == "That invite code is invalid or has already been used.");
            Assert.False(Server.HasAccount("hero2", "secret1"));
        }
    });

    [Fact]
    public void UpdateFetchesOnlyMissingOrChangedFilesAndStaysInsideTheInstall() => Ui.Run(() =>
    {
        // common.MPQ differs from the served one and A.toc is missing, so both are fetched: 2
        // file(s).
        Installed(("Data/common.MPQ", "old"));
        ServeManifest(("Data/common.MPQ", "new common"), ("Interface/AddOns/A/A.toc", "addon"));
        using var launcher = new Launcher();
        Button update = launcher.Button("UPDATE");
        update.PerformClick();
        launcher.Until(() => launcher.Messages.Count == 1);
        Assert.Equal("Selbevo updated successfully. 2 file(s) updated.", launcher.Messages[0]);
        Assert.Equal("new common", File.ReadAllText(Path.Combine(install, "Data", "common.MPQ")));
        Assert.Equal("addon", File.ReadAllText(Path.Combine(install, "Interface", "AddOns", "A", "A.toc")));

        // The second run finds every hash matching and downloads nothing.
        update.PerformClick();
        launcher.Until(() => launcher.Messages.Count == 2);
        Assert.Equal("Selbevo is already up to date.", launcher.Messages[1]);

        // One safe path and one unsafe path: the whole update is refused, so even patch-4.MPQ is
        // not fetched.
        ServeManifest(("Data/patch-4.MPQ", "patch"), ("../escape.txt", "outside"));
        update.PerformClick();
        launcher.Until(() => launcher.Messages.Count == 3);
        Assert.Equal("The update manifest contains an unsafe file path.", launcher.Messages[2]);
        Assert.False(File.Exists(Path.Combine(install, "Data", "patch-4.MPQ")));
        // install is root/Selbevo, so ../escape.txt would land at root/escape.txt.
        Assert.False(File.Exists(Path.Combine(root, "escape.txt")));
    });

    [Fact]
    public void RepairRestoresADamagedFile() => Ui.Run(() =>
    {
        Installed(("Data/common.MPQ", "damaged"));
        ServeManifest(("Data/common.MPQ", "common"));
        using var launcher = new Launcher();
        launcher.Button("REPAIR").PerformClick();
        launcher.Until(() => launcher.Messages.Count == 1);
        Assert.Equal("Repair complete. 1 file(s) were restored and verified.", launcher.Messages[0]);
        Assert.Equal("common", File.ReadAllText(Path.Combine(install, "Data", "common.MPQ")));
    });

    /// <summary>
    /// Clicking INSTALL opens a modal dialog and does not return until it closes, so both dialog
    /// steps are queued with When beforehand. The first fills the path and starts the install; the
    /// second waits for the failure text and the re-enabled path box, then closes the dialog.
    /// </summary>
    [Fact]
    public void InstallDownloadsThePackageAndRejectsItAtThePinnedHash() => Ui.Run(() =>
    {
        Serve("Selbevo_Server_Files.zip", "a package that is not the pinned one");
        using var launcher = new Launcher();
        Form dialog = null!;
        // The condition both finds the dialog and stores it for the two actions.
        launcher.When(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Selbevo Installation")!) != null, () =>
        {
            dialog.Controls.OfType<TextBox>().Single().Text = install;
            dialog.Controls.OfType<Button>().Single(b => b.Text == "INSTALL SELBEVO").PerformClick();
        });
        launcher.When(() => dialog.Controls.OfType<Label>().Any(l => l.Text == "Installation failed.") && dialog.Controls.OfType<TextBox>().Single().Enabled, () => dialog.Close());
        launcher.Button("INSTALL").PerformClick();
        Assert.Equal("Download verification failed (SHA-256 mismatch).", launcher.Messages.Last());
        // Nothing is left in the install folder, and no install.json records it.
        Assert.Empty(Directory.GetFileSystemEntries(install));
        Assert.False(File.Exists(Path.Combine(settings, "install.json")));
    });

    [Fact]
    public void SelfUpdateDownloadsAndVerifiesTheNewLauncherOrRemovesIt() => Ui.Run(() =>
    {
        string update = Path.Combine(settings, "launcher-update");
        // size 9 is the byte length of "new build".
        void Offer(string sha) => Serve("launcher-manifest.json",
            $"{{\"version\":\"1.0.7\",\"url\":\"{Url}/launcher/DorveNor.exe\",\"sha256\":\"{sha}\",\"size\":9}}");
        Serve("launcher/DorveNor.exe", "new build");
        Offer(Sha("new build"));
        // The update check runs while the Launcher is being constructed, so all three boxes are
        // already recorded when the constructor returns.
        using (var launcher = new Launcher())
        {
            Assert.StartsWith("A new DorveNor version is available.", launcher.Messages[0]);
            Assert.StartsWith("DorveNor 1.0.7 was downloaded and verified.", launcher.Messages[1]);
            // Starting the helper script is the Windows command shell's part.
            Assert.StartsWith("The launcher could not check for updates.", launcher.Messages[2]);
            // The helper script written next to the download names the new executable even though
            // it could not be started here.
            Assert.Contains("DorveNor.new.exe", File.ReadAllText(Path.Combine(update, "apply-update.cmd")));
        }
        // The served file is unchanged but the pinned hash no longer matches it, so the download
        // must be rejected and deleted.
        Offer(Sha("another build"));
        using (var launcher = new Launcher())
        {
            Assert.Contains("Launcher update failed SHA-256 verification.", launcher.Messages[1]);
            Assert.False(File.Exists(Path.Combine(update, "DorveNor.new.exe")));
        }
    });

    [Fact]
    public void PlaySetsWindowedModeStartsTheGameAndRemembersTheLogin() => Ui.Run(() =>
    {
        // config is the game's settings file; saved is where a remembered login goes.
        string config = Path.Combine(install, "WTF", "Config.wtf"), saved = Path.Combine(settings, "credentials.json");
        Installed(("WTF/Config.wtf", "SET gxWindow \"0\"\nSET locale \"enUS\"\n"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wow.exe"), Path.Combine(install, "Wow.exe"), true);
        using (var launcher = new Launcher())
        {
            launcher.At<TextBox>(255, 400).Text = "hero";
            launcher.At<TextBox>(255, 470).Text = "secret1";
            launcher.Form.Controls.OfType<CheckBox>().Single().Checked = true;
            launcher.Button("PLAY").PerformClick();
            // Mono reports no main window, so the launcher gives up on the window when the game exits.
            launcher.Until(() => launcher.Messages.Count == 1 && launcher.Button("PLAY").Enabled);
            Assert.Equal("WoW window could not be detected.", launcher.Messages[0]);
            Rectangle screen = Screen.FromControl(launcher.Form).Bounds;
            // gxWindow is switched from 0 to 1, other lines are kept in order, and maximize plus a
            // resolution equal to the form's screen size are appended.
            Assert.Equal(new[] { "SET gxWindow \"1\"", "SET locale \"enUS\"", "SET gxMaximize \"1\"", $"SET gxResolution \"{screen.Width}x{screen.Height}\"" },
                File.ReadAllLines(config));
            Assert.True(File.Exists(saved));
        }
        // A fresh launcher must restore the ticked box and both fields from credentials.json.
        using (var launcher = new Launcher())
        {
            CheckBox remember = launcher.Form.Controls.OfType<CheckBox>().Single();
            Assert.True(remember.Checked);
            Assert.Equal("hero", launcher.At<TextBox>(255, 400).Text);
            Assert.Equal("secret1", launcher.At<TextBox>(255, 470).Text);
            remember.Checked = false;
            // Unticking the box deletes the saved login at once.
            Assert.False(File.Exists(saved));
        }
    });

    [Fact]
    public void PlayIsRefusedWhileOfflineOrWithoutTheGame() => Ui.Run(() =>
    {
        Installed();
        string Play(string status)
        {
            // READY at start so that PLAY is enabled when clicked; the status asked for by the
            // click decides the result.
            Server.Status = "READY";
            using var launcher = new Launcher();
            // The realm may go down between two polls: PLAY asks for the status again.
            Server.Status = status;
            launcher.Button("PLAY").PerformClick();
            launcher.Until(() => launcher.Messages.Count == 1);
            return launcher.Messages[0];
        }
        Assert.Equal("Selbevo is currently offline.", Play("OFFLINE"));
        // Refused while offline before Config.wtf is ever written.
        Assert.False(File.Exists(Path.Combine(install, "WTF", "Config.wtf")));
        File.Delete(Path.Combine(install, "Wow.exe"));
        // With the realm READY but Wow.exe missing, the refusal is that the game is not installed.
        Assert.StartsWith("Selbevo is not installed yet.", Play("READY"));
    });

    [Fact]
    public void HdEnableDownloadsThePackageAndRejectsItAtThePinnedHash() => Ui.Run(() =>
    {
        Installed(("Data/common.MPQ", "common"));
        Serve("optional/hd/1.0.0/Selbevo-HD-Package-v1.0.0.zip", "not the pinned HD package");
        using var launcher = new Launcher();
        launcher.Button("HD GRAPHICS").PerformClick();
        // Two boxes are expected: the first is answered Yes by the timer, and the second carries
        // the failure.
        launcher.Until(() => launcher.Messages.Count == 2 && launcher.Button("PLAY").Enabled);
        Assert.Equal("HD installation failed: HD package SHA-256 verification failed.", launcher.Messages[1]);
        // The rejected download stays in the cache under the version folder.
        Assert.Equal("not the pinned HD package", File.ReadAllText(Path.Combine(settings, "hd-cache", "1.0.0", "Selbevo-HD-Package-v1.0.0.zip")));
        // Three entries remain: Wow.exe, the Data folder and Data/common.MPQ, so no .selbevo
        // folder or HD file was left behind.
        Assert.Equal(3, Directory.GetFileSystemEntries(install, "*", SearchOption.AllDirectories).Length);
        AssertHdOff(launcher);
    });

    [Fact]
    public void HdDisableRestoresTheBackupsAndDeletesTheAddedFiles() => Ui.Run(() =>
    {
        Installed();
        HdOn();
        using var launcher = new Launcher();
        launcher.Button("DISABLE HD").PerformClick();
        launcher.Until(() => launcher.Messages.Count == 2 && launcher.Button("PLAY").Enabled);
        Assert.StartsWith("HD Graphics disabled and original files restored.", launcher.Messages[1]);
        AssertHdOff(launcher);
    });

    [Fact]
    public void UpdateTakesHdOffAndSaysWhenItCannotPutItBack() => Ui.Run(() =>
    {
        Installed();
        HdOn();
        // The manifest's common.MPQ matches the backup, and no HD package is served in this test.
        ServeManifest(("Data/common.MPQ", "common"));
        using var launcher = new Launcher();
        launcher.Button("UPDATE").PerformClick();
        launcher.Until(() => launcher.Messages.Count == 1);
        // The message reports that HD could not be put back, and the install is left as with HD
        // off.
        Assert.Contains("HD Graphics could not be automatically restored:", launcher.Messages[0]);
        AssertHdOff(launcher);
    });
}
