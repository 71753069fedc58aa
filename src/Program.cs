/*
 * A borderless WinForms launcher that draws its own background, registers accounts against an HTTP
 * API, installs, updates and repairs a game client folder, swaps an optional HD package in and
 * out, and starts the client in a borderless window that fills the monitor. Form1 holds the shared
 * state: the install path read from install.json, the HD state file inside the install root, and
 * the running process and window handle that the cursor timer clips against. When the form is
 * first shown, the self-update check runs first, then the realm status poll, then the HD button
 * label, and only after that does the 15-second status timer start. Long operations call
 * SetUi(false) and turn the controls back on from finally blocks.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorveNor;

public partial class Form1 : Form
{
    /// <summary>
    /// Compared through Version.TryParse with the manifest version and also painted in the footer;
    /// because Version compares component by component, a remote "1.0.10" counts as newer than
    /// "1.0.6", which a plain string comparison would not.
    /// </summary>
    private const string LauncherVersion = "1.0.6";
    /// <summary>
    /// Shape of the launcher manifest; CheckLauncherUpdateAsync reads it case-insensitively and
    /// ignores it unless Version, Url and a 64-character Sha256 are non-blank and Size is positive.
    /// </summary>
    private sealed class LauncherUpdateManifest
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        /// <summary>
        /// Checked against the exact byte length of the downloaded file before any hashing is done.
        /// </summary>
        public long Size { get; set; }
    }

    // The API and download hosts can be pointed elsewhere, for example at a test server, with
    // DORVENOR_API and DORVENOR_DOWNLOAD.
    private static readonly string Api = Environment.GetEnvironmentVariable("DORVENOR_API") ?? "https://api.realmhost.example";
    /// <summary>
    /// Both hosts are read once when the type initializes, so a changed variable takes effect only
    /// when the launcher starts again; every download URL below is built from DownloadHost.
    /// </summary>
    private static readonly string DownloadHost = Environment.GetEnvironmentVariable("DORVENOR_DOWNLOAD") ?? "https://download.realmhost.example";
    private static readonly string LauncherManifestUrl =
        DownloadHost + "/launcher-manifest.json";
    /// <summary>
    /// Lists the files an update or repair must verify, each with its own URL and hash; read by
    /// RunManifestUpdateAsync.
    /// </summary>
    private static readonly string ManifestUrl = DownloadHost + "/manifest.json";
    /// <summary>
    /// HdUrl, HdSize, HdSha and HdVersion describe one fixed package; the cached copy sits in a
    /// folder named by HdVersion and is hashed against HdSha before each use.
    /// </summary>
    private static readonly string HdUrl = DownloadHost + "/optional/hd/1.0.0/Selbevo-HD-Package-v1.0.0.zip";
    /// <summary>
    /// Used only as the progress denominator in DownloadHdAsync when the response has no
    /// Content-Length.
    /// </summary>
    private const long HdSize = 10041407857;
    private const string HdSha = "C38A40A2E461BA8F34F31306C6295E616B26EDCECB8F59EF1070FC51872A8338";
    private const string HdVersion = "1.0.0";
    /// <summary>
    /// Set by LaunchWowAsync; CursorTick treats null or an exited process as no game running and
    /// releases the cursor.
    /// </summary>
    private Process? wow;
    /// <summary>
    /// While dragging is true, dragStart holds where the left button went down inside the 48-pixel
    /// top bar, and each mouse move subtracts it so the grabbed point stays under the pointer.
    /// </summary>
    private bool dragging;
    private Point dragStart;
    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// User32 imports used to find the foreground window, confine the cursor to the game's client
    /// area and restyle the game window.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr h, ref POINT p);
    [DllImport("user32.dll")] private static extern bool ClipCursor(ref RECT r);
    [DllImport("user32.dll")] private static extern bool ClipCursor(IntPtr p);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr z, int x, int y, int cx, int cy, uint f);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int n);
    /// <summary>
    /// The Ptr entry points exist only in 64-bit user32, so GetWindowLongPtr and SetWindowLongPtr
    /// at the end of the class choose between these and the 32-bit pair by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")] private static extern IntPtr GL64(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint="GetWindowLongW")] private static extern int GL32(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW")] private static extern IntPtr SL64(IntPtr h, int i, IntPtr v);
    [DllImport("user32.dll", EntryPoint="SetWindowLongW")] private static extern int SL32(IntPtr h, int i, int v);
    const int GWL_STYLE = -16, SW_RESTORE = 9;
    /// <summary>
    /// Style bits that MakeBorderless clears to remove the title bar, the sizing border and the
    /// system buttons.
    /// </summary>
    const long WS_CAPTION = 12582912, WS_THICKFRAME = 262144, WS_MINIMIZEBOX = 131072, WS_MAXIMIZEBOX = 65536, WS_SYSMENU = 524288;
    /// <summary>
    /// SWP_FRAMECHANGED makes Windows recompute the frame after the style change; SWP_NOZORDER
    /// leaves the stacking order as it is.
    /// </summary>
    const uint SWP_FRAMECHANGED = 32, SWP_NOZORDER = 4;

    /// <summary>
    /// Shared by the status poll and registration; its 5-second timeout would cut off large
    /// transfers, so every download creates its own client with a longer or infinite timeout.
    /// Disposed in OnFormClosing.
    /// </summary>
    private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    private readonly LauncherSurface art = new LauncherSurface();
    /// <summary>
    /// statusTimer polls the realm every 15 seconds; cursorTimer re-applies the cursor clip every
    /// 100 ms while the game runs.
    /// </summary>
    private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer(), cursorTimer = new System.Windows.Forms.Timer();

    /// <summary>
    /// Each box gets the same dark style from Field; positions are set in BuildControls.
    /// </summary>
    private readonly TextBox loginUser = Field(), loginPass = Field(), regUser = Field(), regPass = Field(), regConfirm = Field(), regInvite = Field();
    private readonly CheckBox remember = new CheckBox { Text = "Remember me", ForeColor = Color.White, BackColor = Color.Transparent, AutoSize = true };
    private readonly Label registerStatus = new Label
    {
        ForeColor = Color.White,
        BackColor = Color.Transparent,
        TextAlign = ContentAlignment.MiddleCenter
    };
    /// <summary>
    /// loginButton and playButton run the same handler and are enabled only while the realm reports
    /// READY.
    /// </summary>
    private readonly Button loginButton = BlueButton("LOGIN"), registerButton = BlueButton("CREATE ACCOUNT"), playButton = BlueButton("PLAY");
    private readonly Button installButton = SmallButton("INSTALL"), repairButton = SmallButton("REPAIR"), updateButton = SmallButton("UPDATE"), hdButton = SmallButton("HD GRAPHICS");
    /// <summary>
    /// After RefreshStatus this holds only OFFLINE, STARTING or READY, and LaunchWowAsync polls
    /// again before trusting it.
    /// </summary>
    private string realmStatus = "OFFLINE";
    /// <summary>
    /// Main window handle of the started client; CursorTick clips only while this window is in the
    /// foreground.
    /// </summary>
    private IntPtr wowWindow = IntPtr.Zero;
    /// <summary>
    /// Per-user files under local application data: credentials.json holds the protected password,
    /// install.json the chosen install folder.
    /// </summary>
    private readonly string credentialsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveNor", "credentials.json");
    private readonly string installSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveNor", "install.json");

    /// <summary>
    /// ProtectedPassword is the base64 text of ProtectedData output, so only the same Windows user
    /// can turn it back into the password.
    /// </summary>
    private sealed class SavedCredentials { public string Username { get; set; } = ""; public string ProtectedPassword { get; set; } = ""; }
    private sealed class InstallSettings { public string InstallPath { get; set; } = ""; }

    public Form1()
    {
        // Creates the components container that Dispose releases.
        InitializeComponent();
        // Resources are found by name suffix because manifest resource names carry a namespace
        // prefix; when no icon resource exists the form keeps its default icon.
        string? icon = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("SelbevoIcon.ico", StringComparison.OrdinalIgnoreCase));
        if (icon != null)
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(icon);
            if (stream != null)
                Icon = new Icon(stream);
        }
        Text = "DorveNor";
        // The client area is fixed at 1280×800 by setting MinimumSize and MaximumSize to the
        // resulting size; every coordinate in BuildControls and LauncherSurface assumes this size.
        ClientSize = new Size(1280, 800);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = MaximumSize = Size; BackColor = Color.Black; DoubleBuffered = true;
        // The surface is added first and fills the form; controls added later are brought to the
        // front so they sit above the painted artwork.
        art.Dock = DockStyle.Fill; Controls.Add(art);
        BuildControls();
        // Fills the login boxes and ticks the box when a readable saved file exists; after that,
        // unticking deletes the file at once rather than at the next launch.
        LoadRememberedCredentials();
        remember.CheckedChanged += (_, _) => { if (!remember.Checked) DeleteRememberedCredentials(); };
        art.CloseClicked += (_, _) => Close();
        art.MinimizeClicked += (_, _) => WindowState = FormWindowState.Minimized;
        // Dragging starts only in the top 48 pixels, the bar LauncherSurface paints as a title
        // bar.
        art.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && e.Y < 48) { dragging = true; dragStart = e.Location; } };
        // PointToScreen is called on the form with surface coordinates; this works because the
        // surface fills the form from its origin.
        art.MouseMove += (_, e) => { if (dragging) { Point p = PointToScreen(e.Location); Location = new Point(p.X - dragStart.X, p.Y - dragStart.Y); } };
        art.MouseUp += (_, _) => dragging = false;
        // Neither button sends the typed credentials anywhere; LaunchWowAsync only stores them
        // locally when Remember me is ticked.
        loginButton.Click += async (_, _) => await LaunchWowAsync();
        playButton.Click += async (_, _) => await LaunchWowAsync();
        registerButton.Click += async (_, _) => await RegisterAsync();
        // The install dialog is modal and writes the chosen folder back through SaveInstallPath on
        // the owner.
        installButton.Click += (_, _) => { using InstallForm dialog = new InstallForm(this); dialog.ShowDialog(this); };
        repairButton.Click += async (_, _) => await RunManifestUpdateAsync(repair: true);
        updateButton.Click += async (_, _) => await RunManifestUpdateAsync(repair: false);
        hdButton.Click += async (_, _) => await ToggleHdAsync();
        loginPass.UseSystemPasswordChar = regPass.UseSystemPasswordChar = regConfirm.UseSystemPasswordChar = true;
        // Invite codes are upper-cased as typed, so the server receives them in upper case.
        regInvite.CharacterCasing = CharacterCasing.Upper;
        statusTimer.Interval = 15000; statusTimer.Tick += async (_, _) => await RefreshStatus();
        cursorTimer.Interval = 100; cursorTimer.Tick += CursorTick;
        // Handled on Shown so any update dialog appears over a visible window; the self-update
        // check runs first because accepting it exits the application before polling starts.
        Shown += async (_, _) =>
        {
            await CheckLauncherUpdateAsync();
            await RefreshStatus();
            RefreshHdButton();
            statusTimer.Start();
        };
    }


    /// <summary>
    /// Downloads the manifest with its own 15-second client, validates it, compares versions and
    /// asks the user; any exception, including one from InstallLauncherUpdateAsync, ends in a
    /// message box and a normal return, so the Shown handler still continues.
    /// </summary>
    private async Task CheckLauncherUpdateAsync()
    {
        // Never block, trap, or prevent normal play if the manifest cannot be
        // reached. The current launcher can keep working and check again next time.
        try
        {
            using HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            string manifestText = await client.GetStringAsync(LauncherManifestUrl);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            LauncherUpdateManifest? manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(manifestText, options);
            // 64 is the hex length of a SHA-256 digest; a manifest failing any of these checks is
            // ignored without a message.
            if (manifest == null ||
                string.IsNullOrWhiteSpace(manifest.Version) ||
                string.IsNullOrWhiteSpace(manifest.Url) ||
                manifest.Size <= 0 ||
                string.IsNullOrWhiteSpace(manifest.Sha256) ||
                manifest.Sha256.Length != 64)
                return;

            // Version.TryParse needs at least major.minor, so a one-part version such as "2" fails
            // and no update is offered.
            if (!Version.TryParse(manifest.Version, out Version? remoteVersion) ||
                !Version.TryParse(LauncherVersion, out Version? currentVersion))
                return;

            // An equal or older remote version does nothing, so downgrades are never offered.
            if (remoteVersion <= currentVersion)
                return;

            DialogResult answer = MessageBox.Show(
                "A new DorveNor version is available.\r\n\r\n" +
                $"Installed: {LauncherVersion}\r\n" +
                $"Available: {manifest.Version}\r\n\r\n" +
                "Install the update now?",
                "DorveNor Update",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (answer != DialogResult.Yes)
                return;

            await InstallLauncherUpdateAsync(manifest);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The launcher could not check for updates.\r\n\r\n" +
                ex.Message +
                "\r\n\r\nYou can continue using Selbevo normally.",
                "DorveNor Update");
        }
    }

    /// <summary>
    /// Downloads the new executable into a launcher-update folder, checks its size and hash, writes
    /// a batch helper, starts it hidden and exits; the helper waits for this process to end, copies
    /// the file over the running executable, restarts it, then deletes the download and itself.
    /// </summary>
    private async Task InstallLauncherUpdateAsync(LauncherUpdateManifest manifest)
    {
        SetUi(false);
        // Thrown before the try block, so no partial file exists yet; the exception reaches the
        // catch in CheckLauncherUpdateAsync.
        string currentExe = Environment.ProcessPath
            ?? throw new Exception("Could not determine the launcher executable path.");
        string updateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveNor", "launcher-update");
        Directory.CreateDirectory(updateDir);

        string downloadedExe = Path.Combine(updateDir, "DorveNor.new.exe");
        string updaterCmd = Path.Combine(updateDir, "apply-update.cmd");

        try
        {
            // A leftover file from an earlier attempt is removed so it can never be measured or
            // hashed by mistake.
            if (File.Exists(downloadedExe)) File.Delete(downloadedExe);

            using HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using HttpResponseMessage response = await client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using (Stream input = await response.Content.ReadAsStreamAsync())
            using (FileStream output = new FileStream(downloadedExe, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                await input.CopyToAsync(output);

            // The size check is cheap and catches a truncated transfer before the whole file is
            // hashed.
            long actual = new FileInfo(downloadedExe).Length;
            if (actual != manifest.Size)
                throw new Exception($"Launcher update size verification failed. Expected {manifest.Size:N0} bytes, received {actual:N0}.");

            string actualSha = await Sha256FileAsync(downloadedExe);
            if (!string.Equals(actualSha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Launcher update failed SHA-256 verification.");

            // The helper polls tasklist for this PID once a second and copies only after the PID
            // disappears, because Windows will not overwrite a running executable.
            int oldProcessId = Environment.ProcessId;
            string script =
                "@echo off\r\n" +
                "setlocal\r\n" +
                ":wait\r\n" +
                $"tasklist /FI \"PID eq {oldProcessId}\" 2>NUL | find \"{oldProcessId}\" >NUL\r\n" +
                "if not errorlevel 1 (\r\n" +
                "  timeout /t 1 /nobreak >NUL\r\n" +
                "  goto wait\r\n" +
                ")\r\n" +
                $"copy /Y \"{downloadedExe}\" \"{currentExe}\" >NUL\r\n" +
                "if errorlevel 1 exit /b 1\r\n" +
                "start \"\" \"" + currentExe + "\"\r\n" +
                "del /Q \"" + downloadedExe + "\" >NUL 2>&1\r\n" +
                "del /Q \"%~f0\" >NUL 2>&1\r\n";
            // Written without a byte-order mark, so the script's first bytes are the @echo off
            // line itself.
            File.WriteAllText(updaterCmd, script, new UTF8Encoding(false));

            MessageBox.Show(
                "DorveNor " + manifest.Version + " was downloaded and verified.\r\n\r\n" +
                "The launcher will now restart to finish the update.",
                "DorveNor Update");

            // The helper waits for this process to exit before replacing the EXE.
            Process.Start(new ProcessStartInfo
            {
                FileName = updaterCmd,
                WorkingDirectory = updateDir,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            })?.Dispose();

            // Exiting lets the helper's wait loop end; the finally block still runs SetUi(true)
            // first.
            Application.Exit();
        }
        catch
        {
            // A partial or rejected download is deleted and the original exception is rethrown for
            // the caller to show.
            try { if (File.Exists(downloadedExe)) File.Delete(downloadedExe); } catch { }
            throw;
        }
        finally
        {
            SetUi(true);
        }
    }

    /// <summary>
    /// Put gives each control absolute bounds in the fixed client area and raises it above the
    /// surface; the coordinates match labels painted in OnPaint, for example the login username box
    /// at y 397 sits under the "Username" text drawn at y 370.
    /// </summary>
    private void BuildControls()
    {
        void Put(Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); Controls.Add(c); c.BringToFront(); }
        Put(loginUser,250,397,310,34); Put(loginPass,250,468,310,34); Put(remember,250,520,140,26); Put(loginButton,245,566,320,50);
        Put(regUser,720,380,310,34); Put(regPass,720,440,310,34); Put(regConfirm,720,500,310,34); Put(regInvite,720,560,310,34); Put(registerButton,715,615,320,50); Put(registerStatus,705,668,340,34);
        Put(installButton,245,718,125,42); Put(hdButton,380,718,125,42); Put(playButton,515,711,250,56); Put(updateButton,775,718,125,42); Put(repairButton,910,718,125,42);
    }
    private static TextBox Field() => new TextBox
    {
        BackColor = Color.FromArgb(9,20,31),
        ForeColor = Color.White,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI",11),
        Margin = new Padding(0)
    };
    /// <summary>
    /// Same look as BlueButton but with a 10-point font for the bottom row of small buttons.
    /// </summary>
    private static Button SmallButton(string text){ var b=BlueButton(text); b.Font=new Font("Georgia",10,FontStyle.Bold); return b; }
    /// <summary>
    /// Flat blue button with a 2-pixel gold border and lighter or darker fills for hover and press,
    /// shared by both forms.
    /// </summary>
    private static Button BlueButton(string text)
    {
        var b=new Button{Text=text,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(4,65,139),ForeColor=Color.White,Font=new Font("Georgia",12,FontStyle.Bold),Cursor=Cursors.Hand};
        b.FlatAppearance.BorderSize=2; b.FlatAppearance.BorderColor=Color.FromArgb(226,166,47);
        b.FlatAppearance.MouseOverBackColor=Color.FromArgb(5,92,190);
        b.FlatAppearance.MouseDownBackColor=Color.FromArgb(3,48,105);
        return b;
    }
    /// <summary>
    /// GETs the API root with the shared 5-second client and reads realmStatus; a failed request, a
    /// non-success code, a missing or null property or an unknown value all become OFFLINE. For
    /// example "ready" becomes READY, while "maintenance" becomes OFFLINE.
    /// </summary>
    private async Task RefreshStatus()
    {
        try
        {
            using HttpResponseMessage r=await http.GetAsync(Api + "/");
            if(!r.IsSuccessStatusCode){ realmStatus="OFFLINE"; }
            else
            {
                using JsonDocument d=JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                // GetString throws when the property is not a JSON string; the catch below then
                // sets OFFLINE.
                realmStatus=d.RootElement.TryGetProperty("realmStatus",out JsonElement v)?(v.GetString() ?? "OFFLINE").ToUpperInvariant():"OFFLINE";
                if(realmStatus!="OFFLINE" && realmStatus!="STARTING" && realmStatus!="READY") realmStatus="OFFLINE";
            }
        }catch{realmStatus="OFFLINE";}
        art.RealmStatus=realmStatus;
        // Both launch buttons follow the status: enabled for READY only.
        playButton.Enabled=loginButton.Enabled=realmStatus=="READY";
        art.Invalidate();
    }

    /// <summary>
    /// Resolves the client folder, removes HD first if it is on, hashes every required file,
    /// downloads only the mismatches, then puts HD back; repair and update follow the same path and
    /// differ only in their labels and messages.
    /// </summary>
    private async Task RunManifestUpdateAsync(bool repair)
    {
        string root=GetInstallPath();
        // When no configured path holds the client executable, the launcher's own folder is used
        // if that one does; otherwise the user is told to install first and nothing changes.
        if(string.IsNullOrWhiteSpace(root) || !File.Exists(Path.Combine(root,"Wow.exe")))
        {
            string extracted=AppContext.BaseDirectory;
            if(File.Exists(Path.Combine(extracted,"Wow.exe"))) root=extracted;
            else { MessageBox.Show("Selbevo is not installed yet. Click INSTALL first.", repair?"Selbevo Repair":"Selbevo Update"); return; }
        }
        // IsHdEnabled looks only under the configured install path, so a client found in the
        // launcher's folder is treated as having no HD.
        bool restoreHd=IsHdEnabled();
        bool hdRemoved=false;
        SetUi(false);
        try
        {
            updateButton.Text=repair?"REPAIRING...":"UPDATING...";
            if(restoreHd)
            {
                updateButton.Text="PREPARING HD...";
                // HD is removed before hashing so files the HD package replaced are not seen as
                // corrupt and overwritten with base files; hdRemoved records that removal
                // finished, so the catch only re-applies HD when it was taken off.
                await RemoveHdForMaintenanceAsync(root);
                hdRemoved=true;
            }
            updateButton.Text=repair?"REPAIRING...":"UPDATING...";
            using HttpClient manifestHttp=new HttpClient { Timeout=TimeSpan.FromSeconds(30) };
            string manifestText=await manifestHttp.GetStringAsync(ManifestUrl);
            VoxManifest manifest=JsonSerializer.Deserialize<VoxManifest>(manifestText,new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive=true
            }) ?? throw new Exception("The Selbevo manifest could not be read.");
            // Any manifest version other than 1 throws before a single file is touched.
            if(manifest.ManifestVersion!=1) throw new Exception($"Unsupported manifest version: {manifest.ManifestVersion}");
            // The trailing separator stops a sibling folder from passing the prefix test: with
            // root C:\Game, the path C:\GameOther\x starts with "C:\Game" but not with "C:\Game\".
            string rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            List<(ManifestFile File,string Target)> needed=new List<(ManifestFile, string)>();
            foreach(ManifestFile file in manifest.RequiredFiles)
            {
                if(string.IsNullOrWhiteSpace(file.Path) || string.IsNullOrWhiteSpace(file.Url) || file.Sha256.Length!=64)
                    throw new Exception("The update manifest contains an invalid file entry.");
                // Forward slashes become local separators and GetFullPath resolves "..", so an
                // entry such as "../x" resolves outside the root and is rejected on the next line.
                string target=Path.GetFullPath(Path.Combine(root,file.Path.Replace('/',Path.DirectorySeparatorChar)));
                if(!target.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase))
                    throw new Exception("The update manifest contains an unsafe file path.");
                // A missing file or one whose hash differs is queued; matching files are skipped,
                // though every required file is hashed on each run.
                bool ok=File.Exists(target) && string.Equals(await Sha256FileAsync(target), file.Sha256, StringComparison.OrdinalIgnoreCase);
                if(!ok) needed.Add((file,target));
            }
            int changed=0;
            if(needed.Count>0)
            {
                using HttpClient downloadHttp=new HttpClient { Timeout=TimeSpan.FromMinutes(10) };
                foreach(var item in needed)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
                    // The temporary name sits beside the target, so the move that follows stays on
                    // one volume and the target is replaced only after the hash passes.
                    string temp=item.Target+".selbevo-download";
                    try
                    {
                        using HttpResponseMessage response=await downloadHttp.GetAsync(item.File.Url,HttpCompletionOption.ResponseHeadersRead);
                        response.EnsureSuccessStatusCode();
                        using(Stream input=await response.Content.ReadAsStreamAsync())
                        using(FileStream output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None,81920,true))
                            await input.CopyToAsync(output);
                        string sha=await Sha256FileAsync(temp);
                        if(!string.Equals(sha,item.File.Sha256,StringComparison.OrdinalIgnoreCase))
                            throw new Exception("SHA-256 verification failed for "+item.File.Path+".");
                        // Overwrites the existing target; after the move the temporary file no
                        // longer exists, so the finally block has nothing to delete.
                        File.Move(temp,item.Target,true);
                        changed++;
                    }
                    finally
                    {
                        // Removes the temporary file when the download throws or the hash check
                        // fails; a failure here is ignored so the original error is what surfaces.
                        try { if(File.Exists(temp)) File.Delete(temp); } catch { }
                    }
                }
            }
            // On success HD is re-applied from the cached package and hdRemoved is cleared, so an
            // error from the message boxes cannot trigger a second restore.
            if(restoreHd)
            {
                updateButton.Text="RESTORING HD...";
                await ReapplyHdAfterMaintenanceAsync(root);
                hdRemoved=false;
            }
            // changed counts files actually replaced; zero means every file already matched its
            // manifest hash.
            if(repair)
                MessageBox.Show(changed==0
                    ? "Repair complete. All Selbevo-managed files passed SHA-256 verification."+(restoreHd?" HD Graphics was automatically restored.":"")
                    : $"Repair complete. {changed} file(s) were restored and verified."+(restoreHd?" HD Graphics was automatically restored.":""),
                    "Selbevo Repair");
            else
                MessageBox.Show(changed==0
                    ? "Selbevo is already up to date."+(restoreHd?" HD Graphics was automatically restored.":"")
                    : $"Selbevo updated successfully. {changed} file(s) updated."+(restoreHd?" HD Graphics was automatically restored.":""),
                    "Selbevo Update");
        }
        catch(Exception ex)
        {
            // If removing HD had finished, the catch tries to re-apply it; when that also fails
            // both errors are shown together and return skips the second message, while finally
            // still resets the button text and UI.
            if(restoreHd && hdRemoved)
            {
                try
                {
                    updateButton.Text="RESTORING HD...";
                    await ReapplyHdAfterMaintenanceAsync(root);
                    hdRemoved=false;
                }
                catch(Exception rex)
                {
                    MessageBox.Show(ex.Message + "\r\n\r\nHD Graphics could not be automatically restored:\r\n" + rex.Message,
                        repair?"Selbevo Repair":"Selbevo Update");
                    return;
                }
            }
            MessageBox.Show(ex.Message, repair?"Selbevo Repair":"Selbevo Update");
        }
        finally { updateButton.Text="UPDATE"; RefreshHdButton(); SetUi(true); }
    }
    /// <summary>
    /// Undoes an HD install using the state file: created files are deleted, backed-up originals
    /// are copied back, and only then are the state file and backup folder removed. A missing state
    /// file or missing backup throws, leaving the state file in place so HD still counts as
    /// enabled.
    /// </summary>
    private async Task RemoveHdForMaintenanceAsync(string root)
    {
        string statePath=HdStatePath(root);
        string json=await File.ReadAllTextAsync(statePath);
        HdState state=JsonSerializer.Deserialize<HdState>(json) ?? throw new Exception("HD state could not be read.");
        string backupRoot=HdBackupRoot(root);
        await Task.Run(() =>
        {
            // Created files are removed before originals are restored; the file work runs on a
            // pool thread to keep the UI responsive.
            foreach(string relative in state.CreatedFiles)
            {
                string target=Path.Combine(root,relative);
                if(File.Exists(target)) File.Delete(target);
            }
            foreach(string relative in state.BackedUpFiles)
            {
                string backup=Path.Combine(backupRoot,relative);
                string target=Path.Combine(root,relative);
                if(!File.Exists(backup)) throw new Exception("Missing HD backup: "+relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(backup,target,true);
            }
        });
        // Deleting the state file is what makes IsHdEnabled return false.
        File.Delete(statePath);
        try { if(Directory.Exists(backupRoot)) Directory.Delete(backupRoot,true); } catch { }
        ClearWowCache(root);
        RefreshHdButton();
    }

    /// <summary>
    /// Re-installs HD from the cached package without downloading: the zip must exist and match
    /// HdSha, is extracted to its own temporary stage, and its files are copied in with the same
    /// backup and created-file bookkeeping as EnableHdAsync.
    /// </summary>
    private async Task ReapplyHdAfterMaintenanceAsync(string root)
    {
        string cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorveNor","hd-cache",HdVersion);
        string zip=Path.Combine(cache,"Selbevo-HD-Package-v1.0.0.zip");
        if(!File.Exists(zip)) throw new Exception("The cached HD package is missing.");
        if(!string.Equals(await Sha256FileAsync(zip),HdSha,StringComparison.OrdinalIgnoreCase))
            throw new Exception("The cached HD package failed SHA-256 verification.");
        string stage=Path.Combine(Path.GetTempPath(),"DorveNor-HD-Maintenance","extract");
        try
        {
            // The stage is wiped first so files left by an earlier aborted extraction cannot be
            // copied into the client.
            if(Directory.Exists(stage)) Directory.Delete(stage,true);
            Directory.CreateDirectory(stage);
            await Task.Run(() => ZipFile.ExtractToDirectory(zip,stage,true));
            string sourceRoot=FindHdRoot(stage);
            string backupRoot=HdBackupRoot(root);
            var state=new HdState { Version=HdVersion };
            Directory.CreateDirectory(backupRoot);
            foreach(string file in Directory.GetFiles(sourceRoot,"*",SearchOption.AllDirectories))
            {
                string rel=Path.GetRelativePath(sourceRoot,file);
                string target=Path.Combine(root,rel);
                // An existing file is backed up before it is overwritten; a new file is only
                // recorded, so removal knows to delete it rather than restore it.
                if(File.Exists(target))
                {
                    string backup=Path.Combine(backupRoot,rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(target,backup,true);
                    state.BackedUpFiles.Add(rel);
                }
                else state.CreatedFiles.Add(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file,target,true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(HdStatePath(root))!);
            // The state file is written after every file is in place, so HD counts as enabled only
            // once the copy loop finishes.
            File.WriteAllText(HdStatePath(root),JsonSerializer.Serialize(state,new JsonSerializerOptions{WriteIndented=true}));
            ClearWowCache(root);
        }
        finally { try { if(Directory.Exists(stage)) Directory.Delete(stage,true); } catch { } }
        RefreshHdButton();
    }
    /// <summary>
    /// Returns the digest as 64 upper-case hex characters; every caller compares it ignoring case,
    /// so manifests may use either case.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string path)
    {
        using FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,81920,true);
        using SHA256 sha=SHA256.Create();
        byte[] hash=await sha.ComputeHashAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Validates locally before posting: the trimmed username must be 3–16 characters accepted by
    /// char.IsLetterOrDigit, the untrimmed password 6–16 characters and equal to the confirmation,
    /// the invite code non-blank. For example "ab" fails on length and "abc_1" on the underscore.
    /// </summary>
    private async Task RegisterAsync()
    {
        string user=regUser.Text.Trim(), password=regPass.Text, invite=regInvite.Text.Trim();
        if(user.Length<3 || user.Length>16){ShowRegisterStatus("Username must be 3-16 characters.",false);return;}
        if(user.Any(c=>!char.IsLetterOrDigit(c))){ShowRegisterStatus("Letters and numbers only.",false);return;}
        if(password.Length<6 || password.Length>16){ShowRegisterStatus("Password must be 6-16 characters.",false);return;}
        if(password!=regConfirm.Text){ShowRegisterStatus("Passwords do not match.",false);return;}
        if(string.IsNullOrWhiteSpace(invite)){ShowRegisterStatus("Invite code is required.",false);return;}
        registerButton.Enabled=false;
        ShowRegisterStatus("Creating account securely...",true);
        try
        {
            using HttpResponseMessage r=await http.PostAsJsonAsync(Api+"/api/account/register",new{Username=user,Password=password,Email="",InviteCode=invite});
            string body=await r.Content.ReadAsStringAsync();
            // On success the fields are locked and the button reads CREATED; SetUi and the finally
            // block check that text to keep them locked.
            if(r.IsSuccessStatusCode)
            {
                ShowRegisterStatus("Account created! You can now play.",true);
                regUser.Enabled=regPass.Enabled=regConfirm.Enabled=regInvite.Enabled=false;
                registerButton.Text="CREATED";
            }
            else ShowRegisterStatus(ParseErrorMessage(body,$"Server error {(int)r.StatusCode}."),false);
        }
        catch{ShowRegisterStatus("Could not reach Selbevo account service.",false);}
        finally{registerButton.Enabled=registerButton.Text!="CREATED";}
    }
    /// <summary>
    /// Returns the first string property among message, error, detail and title, in that order; for
    /// {"error":"Invite used"} the result is "Invite used". Bodies that are not JSON, a root that
    /// is not an object (TryGetProperty then throws), or no matching string all give the fallback.
    /// </summary>
    private static string ParseErrorMessage(string b,string fallback)
    {
        try{using JsonDocument d=JsonDocument.Parse(b);foreach(string k in new[]{"message","error","detail","title"}) if(d.RootElement.TryGetProperty(k,out JsonElement e) && e.ValueKind==JsonValueKind.String) return e.GetString() ?? fallback;}catch{}
        return fallback;
    }

    /// <summary>
    /// Rewrites WTF\Config.wtf in the client folder, setting three CVars and keeping every other
    /// line; on a 1920×1080 monitor the last one becomes SET gxResolution "1920x1080".
    /// </summary>
    private void PrepareWowWindowedMode(string root, Rectangle monitor)
    {
        // Keep normal WoW video settings for the player. The launcher only
        // borrows CVars that force WoW into its own standard window, then the
        // launcher strips the frame and fits it to the current monitor.
        string wtfDir=Path.Combine(root,"WTF");
        string config=Path.Combine(wtfDir,"Config.wtf");
        Directory.CreateDirectory(wtfDir);

        List<string> lines=File.Exists(config) ? File.ReadAllLines(config).ToList() : new List<string>();

        void SetCVar(string name, string value)
        {
            string prefix="SET "+name+" ";
            // The prefix ends with a space so that a CVar whose name merely starts with this one
            // is not matched; only the first matching line is replaced and any later duplicates
            // stay.
            int index=lines.FindIndex(line => line.TrimStart().StartsWith(prefix,StringComparison.OrdinalIgnoreCase));
            string updated="SET "+name+" \""+value+"\"";
            if(index>=0) lines[index]=updated;
            else lines.Add(updated);
        }

        SetCVar("gxWindow","1");
        SetCVar("gxMaximize","1");
        SetCVar("gxResolution",$"{monitor.Width}x{monitor.Height}");
        File.WriteAllLines(config,lines);
    }

    /// <summary>
    /// Polls status again, saves or clears the login, picks the HD or base executable, prepares the
    /// config, starts the client, waits up to 150 × 100 ms = 15 s for its main window, fits that
    /// window to the launcher's monitor, starts cursor clipping and hides the launcher until the
    /// client exits.
    /// </summary>
    private async Task LaunchWowAsync()
    {
        await RefreshStatus(); if(realmStatus!="READY"){MessageBox.Show(realmStatus=="STARTING"?"Selbevo is still starting. Please wait until the realm is READY.":"Selbevo is currently offline.", "Selbevo");return;}
        SaveRememberedCredentials(); SetUi(false);
        try
        {
            string configured=GetInstallPath();
            // HD is used only with a configured path; the fallback to the launcher's own folder
            // always starts the base executable.
            bool useHd=!string.IsNullOrWhiteSpace(configured) && IsHdEnabled();
            string fileName=useHd ? "Selbevo-HD.exe" : "Wow.exe";
            string path=!string.IsNullOrWhiteSpace(configured)?Path.Combine(configured,fileName):Path.Combine(AppContext.BaseDirectory,fileName);
            if(!File.Exists(path)){MessageBox.Show(useHd ? "HD Graphics is enabled, but Selbevo-HD.exe is missing. Disable/re-enable HD." : "Selbevo is not installed yet. Click INSTALL, or place the launcher beside an existing Wow.exe.", "Selbevo");return;}
            string dir=Path.GetDirectoryName(path)!;
            // The monitor holding the launcher is read once and used both for the configured
            // resolution and for the final window placement.
            Rectangle targetMonitor=Screen.FromControl(this).Bounds;
            PrepareWowWindowedMode(dir, targetMonitor);
            wow=Process.Start(new ProcessStartInfo{FileName=path,WorkingDirectory=dir,UseShellExecute=true});
            if(wow==null) throw new Exception("Could not start Wow.exe.");
            wow.EnableRaisingEvents=true;
            // Exited is raised on a pool thread, so UI work goes through BeginInvoke while the
            // cursor is released directly; the IsDisposed check skips that when the launcher has
            // already closed.
            wow.Exited += (_,_) => { ReleaseCursor(); if(!IsDisposed) BeginInvoke(new Action(() => { SetUi(true); Show(); Activate(); })); };
            wowWindow=IntPtr.Zero;
            // Refresh is required because Process caches MainWindowHandle; the loop also stops
            // early if the client exits, which then leads to the exception below.
            for(int i=0;i<150 && !wow.HasExited;i++){wow.Refresh();if(wow.MainWindowHandle!=IntPtr.Zero){wowWindow=wow.MainWindowHandle;break;}await Task.Delay(100);}
            if(wowWindow==IntPtr.Zero) throw new Exception("WoW window could not be detected.");
            // After a successful launch the form is hidden, so the finally block leaves the
            // controls disabled until the Exited handler re-enables them.
            MakeBorderless(wowWindow, targetMonitor); cursorTimer.Start(); Hide();
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Selbevo");}
        finally{if(Visible)SetUi(true);}
    }
    /// <summary>
    /// The background surface stays enabled so that dragging, close and minimize keep working
    /// during long operations. After an account is created, the registration fields and button stay
    /// locked.
    /// </summary>
    private void SetUi(bool on){foreach(Control c in Controls.Cast<Control>())if(c!=art)c.Enabled=on && !(registerButton.Text=="CREATED" && new Control[]{regUser,regPass,regConfirm,regInvite,registerButton}.Contains(c));}

    /// <summary>
    /// HD bookkeeping lives in a dot-named folder inside the install root; the mere presence of the
    /// state file is what IsHdEnabled tests.
    /// </summary>
    private string HdStatePath(string root) => Path.Combine(root, ".selbevo", "hd-state.json");
    private string HdBackupRoot(string root) => Path.Combine(root, ".selbevo", "hd-backup");

    /// <summary>
    /// True only when a configured install path exists and holds the state file; the file's
    /// contents are not read here.
    /// </summary>
    private bool IsHdEnabled()
    {
        string root=GetInstallPath();
        return !string.IsNullOrWhiteSpace(root) && File.Exists(HdStatePath(root));
    }

    /// <summary>
    /// The label reflects the current state file, so it is refreshed after every HD change.
    /// </summary>
    private void RefreshHdButton() => hdButton.Text = IsHdEnabled() ? "DISABLE HD" : "HD GRAPHICS";

    /// <summary>
    /// Requires a configured folder that contains the client executable; unlike update and repair
    /// it does not fall back to the launcher's folder.
    /// </summary>
    private async Task ToggleHdAsync()
    {
        string root=GetInstallPath();
        if(string.IsNullOrWhiteSpace(root) || !File.Exists(Path.Combine(root,"Wow.exe")))
        {
            MessageBox.Show("Install or select Selbevo first.", "Selbevo HD"); return;
        }
        if(IsHdEnabled()) await DisableHdAsync(root); else await EnableHdAsync(root);
        RefreshHdButton();
    }

    /// <summary>
    /// Reuses the cached zip when its hash matches, otherwise deletes it and downloads again, then
    /// verifies, extracts to a temporary stage and copies files in with backups. Disk use adds up:
    /// the cached zip, the extracted stage and the backups of replaced files exist at the same
    /// time.
    /// </summary>
    private async Task EnableHdAsync(string root)
    {
        if(MessageBox.Show("HD Graphics is a ~10 GB optional download and needs additional temporary/backup space. Enable it?",
            "Selbevo HD",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
        SetUi(false);
        string cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorveNor","hd-cache",HdVersion);
        string zip=Path.Combine(cache,"Selbevo-HD-Package-v1.0.0.zip");
        string stage=Path.Combine(Path.GetTempPath(),"DorveNor-HD","extract");
        try
        {
            Directory.CreateDirectory(cache);
            if(Directory.Exists(stage)) Directory.Delete(stage,true);
            Directory.CreateDirectory(stage);
            bool downloaded=false;
            if(File.Exists(zip))
            {
                hdButton.Text="CHECKING HD...";
                // A cached zip with the wrong hash is deleted so the download starts from an empty
                // file.
                downloaded=string.Equals(await Sha256FileAsync(zip),HdSha,StringComparison.OrdinalIgnoreCase);
                if(!downloaded) { try{File.Delete(zip);}catch{} }
            }
            if(!downloaded) await DownloadHdAsync(zip);
            hdButton.Text="VERIFYING...";
            // Verified again here so a cached copy and a fresh download pass the same final check.
            string actual=await Sha256FileAsync(zip);
            if(!string.Equals(actual,HdSha,StringComparison.OrdinalIgnoreCase)) throw new Exception("HD package SHA-256 verification failed.");
            hdButton.Text="INSTALLING...";
            await Task.Run(() => ZipFile.ExtractToDirectory(zip,stage,true));
            string sourceRoot=FindHdRoot(stage);
            string backupRoot=HdBackupRoot(root);
            var state=new HdState { Version=HdVersion };
            Directory.CreateDirectory(backupRoot);
            foreach(string file in Directory.GetFiles(sourceRoot,"*",SearchOption.AllDirectories))
            {
                string rel=Path.GetRelativePath(sourceRoot,file), target=Path.Combine(root,rel);
                if(File.Exists(target))
                {
                    string backup=Path.Combine(backupRoot,rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(target,backup,true); state.BackedUpFiles.Add(rel);
                }
                else state.CreatedFiles.Add(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file,target,true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(HdStatePath(root))!);
            // The state file is written last, after the copy loop, and is what later lets
            // DisableHdAsync and maintenance undo the install.
            File.WriteAllText(HdStatePath(root),JsonSerializer.Serialize(state,new JsonSerializerOptions{WriteIndented=true}));
            ClearWowCache(root);
            MessageBox.Show("HD Graphics v1.0.0 enabled. Future re-enables will use the verified local HD cache.","Selbevo HD");
        }
        catch(Exception ex) { MessageBox.Show("HD installation failed: "+ex.Message,"Selbevo HD"); }        finally
        {
            try { if(Directory.Exists(stage)) Directory.Delete(stage,true); } catch { }
            SetUi(true); RefreshHdButton();
        }
    }

    /// <summary>
    /// This streams the HD package into the cache with no timeout, the way InstallForm.Download
    /// fetches the base package, and shows the progress on the HD button.
    /// </summary>
    private async Task DownloadHdAsync(string zip)
    {
        using HttpClient client=new HttpClient { Timeout=Timeout.InfiniteTimeSpan };
        using HttpResponseMessage r=await client.GetAsync(HdUrl,HttpCompletionOption.ResponseHeadersRead); r.EnsureSuccessStatusCode();
        // Falls back to the expected package size when the server sends no Content-Length.
        long total=r.Content.Headers.ContentLength ?? HdSize;
        using Stream input=await r.Content.ReadAsStreamAsync(); using FileStream output=new FileStream(zip,FileMode.Create,FileAccess.Write,FileShare.None,1048576,true);
        byte[] buf=new byte[1048576]; long got=0; int n;
        while((n=await input.ReadAsync(buf))>0)
        {
            await output.WriteAsync(buf.AsMemory(0,n)); got+=n;
            // Math.Min caps the label at 100% if more bytes arrive than expected; got * 100 is
            // computed in long, so a 10 GB total cannot overflow it.
            hdButton.Text=$"DOWNLOADING {Math.Min(100,got*100/total)}%";
        }
    }

    /// <summary>
    /// Performs the same restore as RemoveHdForMaintenanceAsync after a confirmation, but reports
    /// the result and leaves the cached zip in place so a later enable skips the download.
    /// </summary>
    private async Task DisableHdAsync(string root)
    {
        if(MessageBox.Show("Disable HD Graphics and restore the original client files?","Selbevo HD",MessageBoxButtons.YesNo)
            !=DialogResult.Yes) return;
        SetUi(false);
        try
        {
            string json=await File.ReadAllTextAsync(HdStatePath(root));
            HdState state=JsonSerializer.Deserialize<HdState>(json) ?? throw new Exception("HD state could not be read.");
            string backupRoot=HdBackupRoot(root);
            await Task.Run(() =>
            {
                foreach(string rel in state.CreatedFiles)
                {
                    string path=Path.Combine(root,rel);
                    if(File.Exists(path)) File.Delete(path);
                }
                foreach(string rel in state.BackedUpFiles)
                {
                    string backup=Path.Combine(backupRoot,rel), target=Path.Combine(root,rel);
                    if(!File.Exists(backup)) throw new Exception("Missing backup: "+rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(backup,target,true);
                }
            });
            File.Delete(HdStatePath(root));
            // A failure to delete backups is ignored; the state file is already gone, so HD
            // already counts as disabled.
            try { Directory.Delete(backupRoot,true); } catch { }
            ClearWowCache(root);
            MessageBox.Show("HD Graphics disabled and original files restored. The HD download is cached locally for fast re-enable.","Selbevo HD");
        }
        catch(Exception ex) { MessageBox.Show("Could not disable HD Graphics: "+ex.Message,"Selbevo HD"); }        finally { SetUi(true); RefreshHdButton(); }
    }

    /// <summary>
    /// Deletes the client's Cache folder under the install root after files are swapped; any
    /// failure is ignored so the calling operation still succeeds.
    /// </summary>
    private static void ClearWowCache(string root)
    {
        try
        {
            string cache=Path.Combine(root,"Cache");
            if(Directory.Exists(cache)) Directory.Delete(cache,true);
        }
        catch { }
    }

    /// <summary>
    /// The package root is the staging folder itself if it holds Selbevo-HD.exe or a Data folder.
    /// Otherwise it is the one top-level folder, and any other layout throws.
    /// </summary>
    private static string FindHdRoot(string stage)
    {
        // For a zip whose only top-level entry is a folder HD holding Data, the stage contains
        // just that folder and it becomes the source root.
        if(File.Exists(Path.Combine(stage,"Selbevo-HD.exe")) || Directory.Exists(Path.Combine(stage,"Data"))) return stage;
        string[] dirs=Directory.GetDirectories(stage);
        if(dirs.Length==1) return dirs[0];
        throw new Exception("HD package layout was not recognized.");
    }

    /// <summary>
    /// Both lists hold paths relative to the install root, written with the default PascalCase
    /// names and read back with the same defaults.
    /// </summary>
    private sealed class HdState
    {
        public string Version { get; set; } = "";
        public List<string> CreatedFiles { get; set; } = new List<string>();
        public List<string> BackedUpFiles { get; set; } = new List<string>();
    }
    /// <summary>
    /// Only ManifestVersion and RequiredFiles drive the update; each file entry is validated before
    /// use.
    /// </summary>
    private sealed class VoxManifest
    {
        public int ManifestVersion { get; set; }
        public string ClientVersion { get; set; } = "";
        public List<ManifestFile> RequiredFiles { get; set; } = new List<ManifestFile>();
    }
    /// <summary>
    /// Path is relative to the install root and may use forward slashes; Sha256 must be 64 hex
    /// characters.
    /// </summary>
    private sealed class ManifestFile
    {
        public string Path { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }
    /// <summary>
    /// Modal install dialog: the user picks a folder, the fixed base package is downloaded to the
    /// temp folder, verified, extracted to a stage, one folder from it is copied into the target, a
    /// realm list is written and the owner saves the path.
    /// </summary>
    private sealed class InstallForm:Form
    {
        private static readonly string PackageUrl=DownloadHost+"/Selbevo_Server_Files.zip";
        /// <summary>
        /// Serves both as the progress fallback when no Content-Length arrives and as the basis of
        /// the free-space warning at twice this size.
        /// </summary>
        private const long PackageSize=17674749792L;
        private const string PackageSha="FED612104085999E8875F077A5ED1E055AAC7FAAAB413A33FED6A23BC2339732";
        private readonly Form1 owner;
        private readonly TextBox path=new TextBox();
        private readonly Button browse=BlueButton("BROWSE"),newFolder=BlueButton("NEW FOLDER"),go=BlueButton("INSTALL SELBEVO");
        private readonly ProgressBar bar=new ProgressBar{Minimum=0,Maximum=100};
        private readonly Label status=new Label{ForeColor=Color.White,AutoSize=false,TextAlign=ContentAlignment.MiddleCenter},detail=new Label{ForeColor=Color.Gainsboro,AutoSize=false,TextAlign=ContentAlignment.MiddleCenter};
        public InstallForm(Form1 owner)
        {
            this.owner=owner; Text="Selbevo Installation"; ClientSize=new Size(720,430); StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; BackColor=Color.FromArgb(3,11,19); ForeColor=Color.White;
            var title=new Label{Text="SELBEVO INSTALLATION",Font=new Font("Georgia",22,FontStyle.Bold),ForeColor=Color.FromArgb(246,190,69),TextAlign=ContentAlignment.MiddleCenter}; title.SetBounds(40,25,640,45);
            // Pre-fills the saved install path, or a folder under Program Files when none is
            // saved.
            path.Text=owner.GetInstallPath(); if(string.IsNullOrWhiteSpace(path.Text)) path.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Selbevo");
            var note=new Label{Text="Choose where Selbevo should be installed. The base download is about 16.5 GB.",ForeColor=Color.Gainsboro,TextAlign=ContentAlignment.MiddleCenter}; note.SetBounds(55,78,610,40); path.SetBounds(55,135,360,34); browse.SetBounds(425,133,105,38);
            newFolder.SetBounds(540,133,125,38); newFolder.Font=new Font("Georgia",9,FontStyle.Bold);
            go.SetBounds(205,195,310,52); bar.SetBounds(55,285,610,24); status.SetBounds(55,320,610,30); detail.SetBounds(55,352,610,42);
            Controls.Add(title);Controls.Add(note);Controls.Add(path);Controls.Add(browse);Controls.Add(newFolder);Controls.Add(go);Controls.Add(bar);Controls.Add(status);Controls.Add(detail);
            browse.Click+=(_,_)=>{using FolderBrowserDialog d=new FolderBrowserDialog{Description="Choose the Selbevo installation folder",SelectedPath=Directory.Exists(path.Text)?path.Text:Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),ShowNewFolderButton=true}; if(d.ShowDialog(this)==DialogResult.OK) path.Text=d.SelectedPath;};
            newFolder.Click+=(_,_)=>CreateNewFolder();
            go.Click+=async(_,_)=>await InstallAsync();
        }

        /// <summary>
        /// Two steps: the user picks a parent folder, then types a name in a small dialog; the name
        /// must be a single path segment before it is created and put into the path box.
        /// </summary>
        private void CreateNewFolder()
        {
            using FolderBrowserDialog picker=new FolderBrowserDialog
            {
                Description="Select the parent location for your new folder",
                SelectedPath=Directory.Exists(path.Text)?path.Text:Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ShowNewFolderButton=true
            };
            if(picker.ShowDialog(this)!=DialogResult.OK) return;

            using Form dialog=new Form
            {
                Text="Create Selbevo Folder", ClientSize=new Size(420,160), FormBorderStyle=FormBorderStyle.FixedDialog,
                StartPosition=FormStartPosition.CenterParent, MaximizeBox=false, MinimizeBox=false,
                BackColor=Color.FromArgb(3,11,19), ForeColor=Color.White
            };
            Label prompt=new Label{Text="New folder name:", Location=new Point(22,18), Size=new Size(375,25)};
            TextBox name=new TextBox{Text="Selbevo", Location=new Point(22,48), Size=new Size(375,28)};
            Button create=BlueButton("CREATE"); create.SetBounds(195,99,100,38);
            Button cancel=BlueButton("CANCEL"); cancel.SetBounds(305,99,92,38);
            create.DialogResult=DialogResult.OK; cancel.DialogResult=DialogResult.Cancel;
            dialog.Controls.AddRange(new Control[]{prompt,name,create,cancel});
            dialog.AcceptButton=create; dialog.CancelButton=cancel;
            if(dialog.ShowDialog(this)!=DialogResult.OK) return;

            string folderName=name.Text.Trim();
            // Rejects blanks, "." and "..", invalid file-name characters and any separator, so
            // "Games/Client" is refused instead of creating nested folders.
            if(string.IsNullOrWhiteSpace(folderName) || folderName=="." || folderName==".." ||
               folderName.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || folderName.Contains('\\') || folderName.Contains('/'))
            {
                MessageBox.Show("Enter a valid single folder name.","Selbevo"); return;
            }
            try { string created=Path.Combine(picker.SelectedPath,folderName); Directory.CreateDirectory(created); path.Text=created; }
            catch(Exception ex) { MessageBox.Show("Could not create folder: "+ex.Message,"Selbevo"); }
        }

        /// <summary>
        /// Runs the whole install with the dialog's inputs disabled; the finally block re-enables
        /// them on success, failure or an early return.
        /// </summary>
        private async Task InstallAsync()
        {
            // A blank path does nothing and leaves the controls enabled.
            string target=path.Text.Trim(); if(target.Length==0) return; browse.Enabled=newFolder.Enabled=go.Enabled=path.Enabled=false;
            try
            {
                Directory.CreateDirectory(target);
                var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))!);
                // Free space is measured on the target's drive; below twice the package size the
                // user is warned and answering No returns without downloading.
                if(drive.AvailableFreeSpace<PackageSize*2 && MessageBox.Show("This installation may require over 32 GB of temporary free space while extracting. Continue anyway?","Selbevo",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
                string temp=Path.Combine(Path.GetTempPath(),"DorveNor"); Directory.CreateDirectory(temp);
                string zip=Path.Combine(temp,"Selbevo_Server_Files.zip");
                status.Text="Downloading Selbevo...";
                await Download(zip);
                status.Text="Verifying download..."; bar.Style=ProgressBarStyle.Marquee;
                // Hashes the whole zip before extraction, so a corrupted download never reaches
                // the target.
                using(var fs=File.OpenRead(zip)) if(!Convert.ToHexString(await SHA256.HashDataAsync(fs)).Equals(PackageSha,StringComparison.OrdinalIgnoreCase)) throw new Exception("Download verification failed (SHA-256 mismatch).");
                bar.Style=ProgressBarStyle.Continuous; bar.Value=100;
                status.Text="Extracting Selbevo..."; detail.Text="This can take several minutes.";
                string stage=Path.Combine(temp,"extract"); if(Directory.Exists(stage)) Directory.Delete(stage,true); Directory.CreateDirectory(stage);
                await Task.Run(() => ZipFile.ExtractToDirectory(zip,stage,true));
                // The package must hold one expected top-level folder containing the client
                // executable; only that folder is copied into the target.
                string source=Path.Combine(stage,"ChromieCraft_3.3.5a");
                if(!File.Exists(Path.Combine(source,"Wow.exe"))) throw new Exception("The downloaded package did not contain the expected Wow.exe.");
                await Task.Run(() => CopyTree(source,target));
                // Overwrites any existing realm list so the client connects to this launcher's
                // server.
                string realm=Path.Combine(target,"Data","enUS","realmlist.wtf"); Directory.CreateDirectory(Path.GetDirectoryName(realm)!); File.WriteAllText(realm,"set realmlist play.realmhost.example\r\n");
                // Saved only after the copy and realm list succeed, so a failed install does not
                // move where the other buttons look.
                owner.SaveInstallPath(target);
                // Cleanup is best effort; a leftover zip or stage does not turn a completed
                // install into a failure.
                try{File.Delete(zip);Directory.Delete(stage,true);}catch{}
                status.Text="Installation complete!"; detail.Text="Selbevo is ready to play."; MessageBox.Show("Selbevo installed successfully.","Selbevo");
            }
            catch(Exception ex){status.Text="Installation failed.";detail.Text=ex.Message;MessageBox.Show(ex.Message,"Selbevo Installation");}
            finally{browse.Enabled=newFolder.Enabled=go.Enabled=path.Enabled=true;bar.Style=ProgressBarStyle.Continuous;}
        }
        /// <summary>
        /// Streams the package to the zip in reads of up to 1 MiB and updates the bar and detail
        /// text after every write.
        /// </summary>
        private async Task Download(string zip)
        {
            using HttpClient client=new HttpClient { Timeout=Timeout.InfiniteTimeSpan };
            using HttpResponseMessage r=await client.GetAsync(PackageUrl,HttpCompletionOption.ResponseHeadersRead); r.EnsureSuccessStatusCode();
            long total=r.Content.Headers.ContentLength ?? PackageSize;
            using Stream input=await r.Content.ReadAsStreamAsync(); using FileStream output=new FileStream(zip,FileMode.Create,FileAccess.Write,FileShare.None,1048576,true);
            byte[] buf=new byte[1048576]; long got=0; var sw=Stopwatch.StartNew(); int n;
            while((n=await input.ReadAsync(buf))>0)
            {
                // For example 5,000,000,000 of 17,674,749,792 bytes gives 500,000,000,000 /
                // 17,674,749,792 = 28 after integer division.
                await output.WriteAsync(buf.AsMemory(0,n)); got+=n; int percent=(int)Math.Min(100,got*100/total); bar.Value=percent;
                // Average speed in MiB/s over the whole download so far; the 0.1-second floor
                // avoids dividing by zero on the first read.
                double speed=got/1048576.0/Math.Max(0.1, sw.Elapsed.TotalSeconds);
                // The ETA converts the remaining bytes to MB, for example 2,147,483,648 bytes at
                // 20 MB/s gives 102.4 s, shown as "About 2m remaining".
                double remainingBytes=Math.Max(0,total-got);
                double eta=speed>0.01?remainingBytes/1048576.0/speed:double.PositiveInfinity;
                string time=double.IsInfinity(eta) ? "Calculating time remaining..."
                    : eta<60 ? "Less than a minute remaining"
                    : eta<3600 ? $"About {Math.Ceiling(eta/60):0}m remaining"
                    : $"About {Math.Floor(eta/3600):0}h {Math.Ceiling((eta%3600)/60):0}m remaining";
                // Sizes are divided by 1,073,741,824, so "GB" here means binary gigabytes.
                detail.Text=$"{got/1073741824.0:0.00} GB / {total/1073741824.0:0.00} GB   •   {speed:0.0} MB/s   •   {time}";
            }
        }
        /// <summary>
        /// Creates the whole folder tree first, then copies every file over any existing one; files
        /// already in the target that the package lacks are left alone.
        /// </summary>
        private static void CopyTree(string source,string target)
        {
            Directory.CreateDirectory(target);
            foreach(string dir in Directory.GetDirectories(source,"*",SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(target,Path.GetRelativePath(source,dir)));
            foreach(string file in Directory.GetFiles(source,"*",SearchOption.AllDirectories)){ string destination=Path.Combine(target,Path.GetRelativePath(source,file)); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(file,destination,true); }
        }
    }

    /// <summary>
    /// An unticked box deletes any saved file; otherwise the password is protected for the current
    /// Windows user and stored with the trimmed username. Failures are ignored so launching is not
    /// blocked.
    /// </summary>
    private void SaveRememberedCredentials()
    {
        if (!remember.Checked) { DeleteRememberedCredentials(); return; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(credentialsPath)!);
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(loginPass.Text), null, DataProtectionScope.CurrentUser);
            var credentials = new SavedCredentials { Username = loginUser.Text.Trim(), ProtectedPassword = Convert.ToBase64String(protectedData) };
            File.WriteAllText(credentialsPath, JsonSerializer.Serialize(credentials));
        }
        catch { }
    }

    /// <summary>
    /// Any failure, such as a corrupt file or data protected by another user, deletes the file so
    /// the next start does not fail again.
    /// </summary>
    private void LoadRememberedCredentials()
    {
        try
        {
            if (!File.Exists(credentialsPath)) return;
            SavedCredentials? credentials = JsonSerializer.Deserialize<SavedCredentials>(File.ReadAllText(credentialsPath));
            if (credentials == null || string.IsNullOrWhiteSpace(credentials.ProtectedPassword)) return;
            byte[] unprotected = ProtectedData.Unprotect(Convert.FromBase64String(credentials.ProtectedPassword), null, DataProtectionScope.CurrentUser);
            loginUser.Text = credentials.Username;
            loginPass.Text = Encoding.UTF8.GetString(unprotected);
            remember.Checked = true;
        }
        catch { DeleteRememberedCredentials(); }
    }

    private void DeleteRememberedCredentials() { try { if (File.Exists(credentialsPath)) File.Delete(credentialsPath); } catch { } }
    /// <summary>
    /// Returns "" when install.json is missing, unreadable or has no path; every caller treats a
    /// blank result as not installed.
    /// </summary>
    private string GetInstallPath()
    {
        try { return !File.Exists(installSettingsPath)?"":JsonSerializer.Deserialize<InstallSettings>(File.ReadAllText(installSettingsPath))?.InstallPath ?? ""; }
        catch { return ""; }
    }
    /// <summary>
    /// Exceptions are not caught here; InstallAsync's catch reports them.
    /// </summary>
    private void SaveInstallPath(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(installSettingsPath)!);
        File.WriteAllText(installSettingsPath, JsonSerializer.Serialize(new InstallSettings { InstallPath = path }));
    }

    /// <summary>
    /// Restores the window first so a minimized or maximized window accepts a new size, clears the
    /// frame style bits, then moves it onto the monitor bounds, for example (0, 0, 1920, 1080),
    /// with SWP_FRAMECHANGED so the style change is applied.
    /// </summary>
    private static void MakeBorderless(IntPtr h, Rectangle b)
    {
        ShowWindow(h, SW_RESTORE);
        long s = GetWindowLongPtr(h, GWL_STYLE).ToInt64();
        s &= ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU);
        SetWindowLongPtr(h, GWL_STYLE, new IntPtr(s));
        SetWindowPos(h, IntPtr.Zero, b.Left, b.Top, b.Width, b.Height, SWP_FRAMECHANGED | SWP_NOZORDER);
    }

    /// <summary>
    /// Runs every 100 ms: while the game window is in the foreground the cursor is confined to its
    /// client area, otherwise it is released, so switching to another window frees the cursor.
    /// After the client exits it keeps releasing on each tick.
    /// </summary>
    private void CursorTick(object? s, EventArgs e)
    {
        if (wow == null || wow.HasExited || wowWindow == IntPtr.Zero)
        {
            ReleaseCursor();
            return;
        }

        if (GetForegroundWindow() == wowWindow && GetClientRect(wowWindow, out RECT cr))
        {
            // GetClientRect returns coordinates relative to the window, with Left and Top at 0;
            // ClientToScreen turns both corners into screen positions, so a window on a second
            // monitor at (1920, 0) gets a clip starting at (1920, 0).
            POINT tl = new POINT { X = cr.Left, Y = cr.Top };
            POINT br = new POINT { X = cr.Right, Y = cr.Bottom };
            ClientToScreen(wowWindow, ref tl);
            ClientToScreen(wowWindow, ref br);
            RECT clip = new RECT { Left = tl.X, Top = tl.Y, Right = br.X, Bottom = br.Y };
            ClipCursor(ref clip);
        }
        else
        {
            ReleaseCursor();
        }
    }

    /// <summary>
    /// Passing a null rectangle to ClipCursor removes any confinement.
    /// </summary>
    private static void ReleaseCursor() => ClipCursor(IntPtr.Zero);

    /// <summary>
    /// Stops both timers and releases the clip so a closing launcher cannot leave the cursor
    /// confined, then disposes the shared HTTP client.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        statusTimer.Stop();
        cursorTimer.Stop();
        ReleaseCursor();
        http.Dispose();
        base.OnFormClosing(e);
    }
    /// <summary>
    /// Picks the 64-bit or 32-bit entry point by pointer size, as described at the imports.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr h, int i) => IntPtr.Size == 8 ? GL64(h, i) : new IntPtr(GL32(h, i));
    private static IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v) => IntPtr.Size == 8 ? SL64(h, i, v) : new IntPtr(SL32(h, i, v.ToInt32()));
    protected override void Dispose(bool disposing) { if(disposing) components?.Dispose(); base.Dispose(disposing); }
    private void InitializeComponent(){this.components=new System.ComponentModel.Container();}
    /// <summary>
    /// Green for progress and success, coral for validation and server errors.
    /// </summary>
    private void ShowRegisterStatus(string s, bool ok)
    {
        registerStatus.Text = s;
        registerStatus.ForeColor = ok ? Color.LightGreen : Color.LightCoral;
    }
    /// <summary>
    /// Sequential layouts matching the Win32 RECT and POINT structures the imports expect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left,Top,Right,Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X,Y; }
    /// <summary>
    /// Paints the whole launcher background, title bar, panels, labels and status footer, and
    /// raises CloseClicked or MinimizeClicked when the left button is released inside the 28-pixel
    /// boxes at the top right. RefreshStatus sets RealmStatus and then invalidates it.
    /// </summary>
    private sealed class LauncherSurface:Control
    {
        public event EventHandler? CloseClicked, MinimizeClicked;
        /// <summary>
        /// Load throws when no resource ends with this name, which stops the form from being
        /// constructed.
        /// </summary>
        private readonly Image bg=Load("Background.jpg");
        public string RealmStatus="OFFLINE";
        private readonly Rectangle minR=new Rectangle(1205,10,28,28),closeR=new Rectangle(1240,10,28,28);
        public LauncherSurface(){DoubleBuffered=true;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.UserPaint,true);}
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint order matters because later fills cover earlier ones: image, translucent
            // shade, top bar, text, panels, then the footer band behind the bottom buttons.
            Graphics g=e.Graphics; g.DrawImage(bg,ClientRectangle);
            using(var shade=new SolidBrush(Color.FromArgb(72,0,5,12))) g.FillRectangle(shade,ClientRectangle);
            using(var bar=new SolidBrush(Color.FromArgb(225,2,10,18))) g.FillRectangle(bar,0,0,Width,48);
            using var gold=new Pen(Color.FromArgb(170,192,132,37),1); g.DrawLine(gold,0,47,Width,47);
            DrawText(g,"V",new Font("Georgia",22,FontStyle.Bold),Color.FromArgb(245,190,67),20,7);
            DrawText(g,"DorveNor",new Font("Georgia",12),Color.White,57,14);
            DrawText(g,"—",new Font("Segoe UI",16),Color.White,1208,4); DrawText(g,"×",new Font("Segoe UI",18),Color.White,1243,4);
            DrawText(g,"SELBEVO",new Font("Georgia",54,FontStyle.Bold),Color.FromArgb(246,190,69),395,70);
            DrawPanel(g,new Rectangle(190,245,420,430)); DrawPanel(g,new Rectangle(670,245,420,430));
            DrawHeader(g,"LOGIN","Sign in to your Selbevo account",190,245,420); DrawHeader(g,"CREATE ACCOUNT","Join the Selbevo community",670,245,420);
            DrawLabel(g,"Username",250,370); DrawLabel(g,"Password",250,441);
            DrawLabel(g,"Username",720,353); DrawLabel(g,"Password",720,413); DrawLabel(g,"Confirm Password",720,473); DrawLabel(g,"Invite Code",720,533);
            using(var b=new SolidBrush(Color.FromArgb(225,2,10,18))) g.FillRectangle(b,0,690,Width,110);
            g.DrawLine(gold,0,690,Width,690);
            // Any value other than READY or STARTING is painted as offline.
            Color statusColor=RealmStatus=="READY"?Color.LimeGreen:RealmStatus=="STARTING"?Color.Gold:Color.IndianRed;
            string statusText=RealmStatus=="READY"?"Ready":RealmStatus=="STARTING"?"Starting":"Offline";
            using(var br=new SolidBrush(statusColor)) g.FillEllipse(br,40,733,13,13);
            DrawText(g,"Server Status:",new Font("Segoe UI",10,FontStyle.Bold),Color.White,62,727);
            DrawText(g,statusText,new Font("Segoe UI",10,FontStyle.Bold),statusColor,160,727);
            DrawText(g,$"DorveNor v{LauncherVersion}",new Font("Segoe UI",9),Color.FromArgb(190,205,220),1110,748);
        }
        private static void DrawPanel(Graphics g,Rectangle r)
        {
            using(var fill=new SolidBrush(Color.FromArgb(218,3,11,19)))
            using(var pen=new Pen(Color.FromArgb(220,196,139,42),2))
            using(var inner=new Pen(Color.FromArgb(80,60,160,220))){ g.FillRectangle(fill,r); g.DrawRectangle(pen,r); g.DrawRectangle(inner,r.X+5,r.Y+5,r.Width-10,r.Height-10); }
        }
        private static void DrawHeader(Graphics g,string t,string sub,int x,int y,int w)
        {
            using Font f=new Font("Georgia",19,FontStyle.Bold); using StringFormat sf=new StringFormat{Alignment=StringAlignment.Center};
            using(var gold=new SolidBrush(Color.FromArgb(241,205,126))) g.DrawString(t,f,gold,new RectangleF(x,y+22,w,35),sf);
            using(var white=new SolidBrush(Color.FromArgb(220,235,245))) using(var small=new Font("Segoe UI",9)) g.DrawString(sub,small,white,new RectangleF(x,y+60,w,24),sf);
        }
        private static void DrawLabel(Graphics g,string t,int x,int y){DrawText(g,t,new Font("Segoe UI",9,FontStyle.Bold),Color.White,x,y);}
        /// <summary>
        /// Disposes the font it is given, which is why every caller passes a new Font.
        /// </summary>
        private static void DrawText(Graphics g,string t,Font f,Color c,float x,float y){using(f) using(var b=new SolidBrush(c)) g.DrawString(t,f,b,x,y);}
        /// <summary>
        /// Buttons fire on release, not on press; base.OnMouseUp still raises MouseUp, so the
        /// form's drag handler stops dragging as well.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e){if(e.Button==MouseButtons.Left){if(closeR.Contains(e.Location))CloseClicked?.Invoke(this,EventArgs.Empty);else if(minR.Contains(e.Location))MinimizeClicked?.Invoke(this,EventArgs.Empty);}base.OnMouseUp(e);}
        /// <summary>
        /// Shows a hand cursor only over the two caption boxes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e){Cursor=minR.Contains(e.Location)||closeR.Contains(e.Location)?Cursors.Hand:Cursors.Default;base.OnMouseMove(e);}
        /// <summary>
        /// Copies the decoded image into a new Bitmap because an image loaded from a stream needs
        /// that stream open for its lifetime; the copy lets the stream be closed here.
        /// </summary>
        private static Image Load(string f){var a=Assembly.GetExecutingAssembly();string n=a.GetManifestResourceNames().First(x=>x.EndsWith(f,StringComparison.OrdinalIgnoreCase));using(Stream s=a.GetManifestResourceStream(n)!) using(Image i=Image.FromStream(s)) return new Bitmap(i);}
    }
}

internal static class Program
{
    /// <summary>
    /// WinForms and its shell dialogs such as FolderBrowserDialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Blocks until the main form closes or Application.Exit is called, as the self-update path
        // does.
        Application.Run(new Form1());
    }
}
