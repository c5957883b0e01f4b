/*
 * Checks for and applies an update to a game client, then launches it. Main reads the installed
 * version number from a text file beside the executable, fetches a JSON manifest over HTTPS, and
 * starts the client at once when the manifest is null or not newer. When a newer version is
 * announced, UpdaterForm downloads the patch zip to a temp file, checks its SHA-256 against the
 * manifest, unpacks it over the install folder through ExtractPatch, writes the new version
 * number, then starts the client. Failures while checking or updating end in a prompt that lets
 * the user start the client anyway.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Shape of the JSON manifest, whose keys are these property names; patchUrl and sha256 are only
/// required when version is greater than the local one.
/// </summary>
public sealed class UpdateManifest
{
    public int version { get; set; }
    public string patchUrl { get; set; }
    /// <summary>
    /// Expected hex digest of the patch zip; it is trimmed and compared ignoring case, so upper- or
    /// lower-case hex both match.
    /// </summary>
    public string sha256 { get; set; }
}

public static class Program
{
    public const string ManifestUrl = "https://patch-server.example/downloads/manifest.json";
    /// <summary>
    /// Relative to the launcher's folder; Main stops if it is missing, before any network access.
    /// </summary>
    public const string GameExe = @"runtime\otclient_gl_x64.exe";
    /// <summary>
    /// Holds the installed version as a plain integer; it is written only after a patch is
    /// extracted, and a patch file with this name is skipped.
    /// </summary>
    public const string VersionFile = "version.txt";
    /// <summary>
    /// Zip entries with this file name are skipped during extraction, so a patch does not replace
    /// the launcher's own file.
    /// </summary>
    public const string LauncherExe = "Prirevia.exe";

    /// <summary>
    /// Windows Forms and MessageBox need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string gamePath = Path.Combine(baseDir, GameExe);
        // Adds TLS 1.2 to the enabled protocols without removing others; the setting applies to
        // both HttpWebRequest and WebClient.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

        if (!File.Exists(gamePath))
        {
            MessageBox.Show("Nie znaleziono silnika klienta:\nruntime\\otclient_gl_x64.exe", "Prirevia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            int localVersion = ReadLocalVersion(baseDir);
            UpdateManifest manifest = GetManifest();

            // With version.txt absent the local version is 0, so a manifest version of 1 or more
            // opens the updater, while a null manifest or an equal or lower version starts the
            // client with no window.
            if (manifest == null || manifest.version <= localVersion)
            {
                StartGame(baseDir, gamePath);
                return;
            }

            // Checked before the form opens, so an incomplete manifest reaches the catch below and
            // its prompt instead of failing inside the form.
            if (string.IsNullOrWhiteSpace(manifest.patchUrl) || string.IsNullOrWhiteSpace(manifest.sha256))
                throw new Exception("Serwer zglasza wersje " + manifest.version + ", ale manifest aktualizacji jest niekompletny.");

            // SetCompatibleTextRenderingDefault throws if called after the first window is
            // created, so these calls stay ahead of the form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Application.Run blocks until the form closes; the form itself starts the client on
            // success or when the user asks.
            using (var ui = new UpdaterForm(baseDir, gamePath, localVersion, manifest))
                Application.Run(ui);
        }
        catch (Exception ex)
        {
            // Any failure above, including an unreachable server or bad JSON, leaves the choice to
            // the user; Yes starts the client unchanged.
            var result = MessageBox.Show("Nie udalo sie sprawdzic aktualizacji.\n\n" + ex.Message + "\n\nUruchomic klienta mimo to?", "Prirevia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
                StartGame(baseDir, gamePath);
        }
    }

    /// <summary>
    /// Returns 0 when version.txt is missing or its trimmed text is not an integer.
    /// </summary>
    public static int ReadLocalVersion(string baseDir)
    {
        string path = Path.Combine(baseDir, VersionFile);
        int value;
        if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out value))
            return value;
        return 0;
    }

    public static UpdateManifest GetManifest()
    {
        // An appSettings key ManifestUrl in Prirevia.exe.config replaces the built-in address.
        var req = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["ManifestUrl"] ?? ManifestUrl);
        req.Method = "GET";
        // Timeout bounds getting the response and ReadWriteTimeout bounds reading the body, each 6
        // seconds.
        req.Timeout = 6000;
        req.ReadWriteTimeout = 6000;
        req.UserAgent = "Prirevia-Launcher/1.3";
        // Bypasses HTTP caches so the current manifest is fetched each start.
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

        using (var res = (HttpWebResponse)req.GetResponse())
        using (var stream = res.GetResponseStream())
        using (var sr = new StreamReader(stream, Encoding.UTF8))
        {
            string json = sr.ReadToEnd();
            var ser = new JavaScriptSerializer();
            // Missing keys keep their defaults, so a manifest without version reads as 0 and, with
            // version.txt absent, 0 <= 0 starts the client without updating.
            return ser.Deserialize<UpdateManifest>(json);
        }
    }

    /// <summary>
    /// Hashes the file as a stream and returns 64 upper-case hex characters, two per byte of the
    /// 32-byte digest.
    /// </summary>
    public static string Sha256(string path)
    {
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(fs);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Writes every zip entry under baseDir, overwriting existing files; an entry resolving outside
    /// baseDir throws, and entries written before it remain.
    /// </summary>
    public static void ExtractPatch(string zipPath, string baseDir)
    {
        // The trailing separator makes the prefix test below match whole folder names: with base
        // C:\Game\ a target C:\GameX\a is rejected although it starts with C:\Game.
        string basePath = Path.GetFullPath(baseDir);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            basePath += Path.DirectorySeparatorChar;

        using (ZipArchive archive = ZipFile.OpenRead(zipPath))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Zip names use forward slashes; converting them and trimming leading separators
                // turns a name like /a.txt into a relative path, so Path.Combine does not treat it
                // as rooted.
                string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                if (string.IsNullOrWhiteSpace(rel)) continue;

                // Matching uses the file name only, so either name in any subfolder is also
                // skipped.
                string fileName = Path.GetFileName(rel);
                if (String.Equals(fileName, LauncherExe, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(fileName, VersionFile, StringComparison.OrdinalIgnoreCase))
                    continue;

                // GetFullPath collapses .. segments, so an entry ../x resolves above baseDir and
                // fails the prefix check.
                string target = Path.GetFullPath(Path.Combine(baseDir, rel));
                if (!target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Niebezpieczna sciezka w paczce aktualizacji.");

                // Folder entries end with a separator; they only create the folder and write no
                // file.
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith(@"\"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                string dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                entry.ExtractToFile(target, true);
            }
        }
    }

    /// <summary>
    /// Starts the client with the install folder as working directory and returns without waiting
    /// for it.
    /// </summary>
    public static void StartGame(string baseDir, string gamePath)
    {
        var psi = new ProcessStartInfo();
        psi.FileName = gamePath;
        psi.WorkingDirectory = baseDir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        Process.Start(psi);
    }
}

/// <summary>
/// Runs download, verification and install for one manifest. Shown starts the download, and
/// WebClient events, raised on the UI thread, drive the remaining steps; Cleanup disposes the
/// client and deletes the temp zip before each close that follows a download.
/// </summary>
public sealed class UpdaterForm : Form
{
    private readonly string baseDir;
    private readonly string gamePath;
    private readonly int oldVersion;
    private readonly UpdateManifest manifest;
    private Label titleLabel;
    private Label versionLabel;
    private Label statusLabel;
    private Label detailsLabel;
    private ProgressBar progress;
    private Button cancelButton;
    /// <summary>
    /// Cleanup sets this back to null, which the Cancel button and FormClosing treat as nothing to
    /// cancel.
    /// </summary>
    private WebClient client;
    /// <summary>
    /// A new GUID per run gives each launcher instance its own temp file.
    /// </summary>
    private string tempZip;
    /// <summary>
    /// Set just before closing after success or after the user chose to start the client, so
    /// FormClosing asks no question.
    /// </summary>
    private bool closingAfterSuccess;

    public UpdaterForm(string baseDir, string gamePath, int oldVersion, UpdateManifest manifest)
    {
        this.baseDir = baseDir;
        this.gamePath = gamePath;
        this.oldVersion = oldVersion;
        this.manifest = manifest;
        BuildUi();
    }

    private void BuildUi()
    {
        Text = "Prirevia Updater";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ClientSize = new Size(500, 225);
        BackColor = Color.FromArgb(24, 22, 20);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9.5F);
        // The launcher's own icon is used; any failure leaves the default icon.
        try
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch { }

        titleLabel = new Label
        {
            Text = "PRIREVIA",
            Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold),
            ForeColor = Color.FromArgb(216, 187, 124),
            AutoSize = true,
            Location = new Point(25, 20)
        };

        // Shows, for example, v3  ->  v4 for local version 3 and manifest version 4.
        versionLabel = new Label
        {
            Text = "Update  v" + oldVersion + "  ->  v" + manifest.version,
            AutoSize = true,
            ForeColor = Color.Silver,
            Location = new Point(29, 68)
        };

        statusLabel = new Label
        {
            Text = "Preparing update...",
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(440, 24),
            Location = new Point(29, 102)
        };

        progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous,
            Location = new Point(30, 132),
            Size = new Size(440, 24)
        };

        detailsLabel = new Label
        {
            Text = "",
            AutoSize = false,
            Size = new Size(325, 24),
            Location = new Point(30, 169),
            ForeColor = Color.DarkGray
        };

        cancelButton = new Button
        {
            Text = "Cancel",
            Size = new Size(90, 30),
            Location = new Point(380, 166),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.Gainsboro,
            BackColor = Color.FromArgb(38, 35, 31)
        };
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(90, 82, 72);
        // During a download Cancel only requests cancellation; the form closes later when
        // OnDownloadCompleted sees e.Cancelled.
        cancelButton.Click += delegate
        {
            if (client != null && client.IsBusy)
            {
                client.CancelAsync();
                SetStatus("Cancelling...", null);
            }
            else
            {
                Close();
            }
        };

        Controls.Add(titleLabel);
        Controls.Add(versionLabel);
        Controls.Add(statusLabel);
        Controls.Add(progress);
        Controls.Add(detailsLabel);
        Controls.Add(cancelButton);

        // The download starts only once the form is visible, so the status and progress show from
        // the beginning.
        Shown += delegate { BeginUpdate(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Without an active download the close goes ahead with no question.
            if (!closingAfterSuccess && client != null && client.IsBusy)
            {
                var result = MessageBox.Show("Aktualizacja jest w trakcie.\nNa pewno przerwac?", "Prirevia Updater", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // The form stays open until the cancelled download reports back, as after Cancel,
                // so the partial file is deleted before the form closes.
                e.Cancel = true;
                client.CancelAsync();
            }
        };
    }

    private void BeginUpdate()
    {
        tempZip = Path.Combine(Path.GetTempPath(), "Prirevia_update_" + Guid.NewGuid().ToString("N") + ".zip");
        client = new WebClient();
        client.Headers.Add(HttpRequestHeader.UserAgent, "Prirevia-Launcher/1.3");
        client.DownloadProgressChanged += OnDownloadProgress;
        client.DownloadFileCompleted += OnDownloadCompleted;

        SetStatus("Downloading update...", "Connecting to Prirevia...");
        try
        {
            // Returns at once; progress and completion arrive as events. A malformed patchUrl
            // throws from the Uri constructor and is handled here.
            client.DownloadFileAsync(new Uri(manifest.patchUrl), tempZip);
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    private void OnDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
    {
        int p = e.ProgressPercentage;
        // 0-75% pobieranie, 75-100% instalacja.
        progress.Value = Math.Max(0, Math.Min(75, (int)(p * 0.75)));
        double mb = e.BytesReceived / 1024.0 / 1024.0;
        // TotalBytesToReceive is -1 when the server sends no length, which selects the bytes-only
        // text.
        double total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive / 1024.0 / 1024.0 : 0;
        if (total > 0)
            detailsLabel.Text = mb.ToString("0.00") + " MB / " + total.ToString("0.00") + " MB   (" + p + "%)";
        else
            detailsLabel.Text = mb.ToString("0.00") + " MB downloaded";
    }

    private void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
    {
        // A cancelled download ends without a prompt; after Cleanup the client is null, so
        // FormClosing allows the close.
        if (e.Cancelled)
        {
            Cleanup();
            Close();
            return;
        }
        if (e.Error != null)
        {
            Fail(e.Error);
            return;
        }

        try
        {
            // The bar moves from the download's maximum of 75 to 80, 90 and 100 for verify,
            // install and finish.
            progress.Value = 80;
            SetStatus("Verifying update...", "Checking SHA-256 integrity.");
            // DoEvents repaints the labels before the hashing and extraction, which block the UI
            // thread.
            Application.DoEvents();
            string actual = Program.Sha256(tempZip);
            if (!String.Equals(actual, manifest.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new Exception("Pobrana aktualizacja ma nieprawidlowa sume SHA-256.");

            progress.Value = 90;
            SetStatus("Installing update...", "Updating Prirevia files.");
            Application.DoEvents();
            Program.ExtractPatch(tempZip, baseDir);
            // Written only after extraction completes, so a failed install keeps the old number
            // and the update is offered again on the next start.
            File.WriteAllText(Path.Combine(baseDir, Program.VersionFile), manifest.version.ToString(), Encoding.ASCII);

            progress.Value = 100;
            SetStatus("Update complete!", "Prirevia v" + manifest.version + " is ready.");
            // Disabled so the button cannot interrupt the pause before launch.
            cancelButton.Enabled = false;
            Cleanup();

            // A Windows Forms timer ticks on the UI thread; the 1.1-second pause keeps the
            // completion message visible before the client starts and the form closes.
            var timer = new Timer();
            timer.Interval = 1100;
            timer.Tick += delegate
            {
                timer.Stop();
                timer.Dispose();
                closingAfterSuccess = true;
                // The finally closes the form even when starting the client throws.
                try { Program.StartGame(baseDir, gamePath); } finally { Close(); }
            };
            timer.Start();
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    private void SetStatus(string status, string details)
    {
        statusLabel.Text = status;
        // Null keeps the current details text, as when cancelling keeps the byte count on screen.
        if (details != null) detailsLabel.Text = details;
    }

    /// <summary>
    /// Deletes the temp file before asking; either answer closes the form, and Yes also starts the
    /// client.
    /// </summary>
    private void Fail(Exception ex)
    {
        Cleanup();
        progress.Value = 0;
        SetStatus("Update failed.", "The client was not modified.");
        var result = MessageBox.Show("Nie udalo sie zainstalowac aktualizacji.\n\n" + ex.Message + "\n\nUruchomic klienta mimo to?", "Prirevia Updater", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result == DialogResult.Yes)
        {
            closingAfterSuccess = true;
            Program.StartGame(baseDir, gamePath);
            Close();
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Can run more than once, since the client is nulled and the file is checked before deletion;
    /// errors are swallowed so closing still proceeds.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }
        catch { }
        try
        {
            if (!string.IsNullOrWhiteSpace(tempZip) && File.Exists(tempZip))
                File.Delete(tempZip);
        }
        catch { }
    }
}
