using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs Program.Main as the program does: the install folder is the folder that holds Prirevia.exe,
// the test's output folder, and app.config points ManifestUrl at the PatchServer here.
public class LauncherTests : IDisposable
{
    private readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
    // What the stand-in client logs when it is started in the install folder.
    private readonly string startedHere = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "\n";
    private readonly string[] zipsBefore = TempZips();
    private readonly PatchServer server = new PatchServer();
    private readonly List<string> prompts = new List<string>();
    // Every text the updater window showed while Main ran.
    private readonly HashSet<string> shown = new HashSet<string>();

    public LauncherTests()
    {
        File.Delete(At(Program.VersionFile));
        File.Delete(At("game-started.log"));
        foreach (string dir in new[] { "runtime", "data" })
            if (Directory.Exists(At(dir))) Directory.Delete(At(dir), true);
        Directory.CreateDirectory(At("runtime"));
        File.Copy(At("game-client.sh"), At("runtime/otclient_gl_x64.exe"));
    }

    public void Dispose()
    {
        server.Dispose();
    }

    [Fact]
    public void MainWithoutTheGameClientShowsTheErrorAndAsksNothing()
    {
        Directory.Delete(At("runtime"), true);

        // No server listens, so asking it would bring the start-anyway prompt too.
        RunMain(null, DialogResult.OK);

        Assert.Equal(new[] { "Nie znaleziono silnika klienta:\nruntime\\otclient_gl_x64.exe" }, prompts);
    }

    [Fact]
    public void MainStartsTheGameWhenUpToDate()
    {
        File.WriteAllText(At(Program.VersionFile), "3");
        Offer(3, RulesTests.MakeZip("data/new.txt"), "0");

        RunMain(null);

        Assert.Equal(startedHere, GameLog(5000));
        Assert.Empty(prompts);
        Assert.Empty(shown);
    }

    [Fact]
    public void MainUpdatesThenStartsTheGame()
    {
        File.WriteAllText(At(Program.VersionFile), "1");
        byte[] patch = RulesTests.MakeZip("data/new.txt", "data/Prirevia.exe", "data/version.txt");
        Offer(5, patch, " " + Digest(patch).ToLowerInvariant() + "\n");

        RunMain(null);

        Assert.Empty(prompts);
        Assert.Contains("Update  v1  ->  v5", shown);
        Assert.Contains("Update complete!", shown);
        Assert.Equal(new[] { "new.txt" }, Directory.GetFiles(At("data")).Select(Path.GetFileName));
        Assert.Equal("5", File.ReadAllText(At(Program.VersionFile)));
        Assert.Equal(startedHere, GameLog(5000));
        Assert.Equal(zipsBefore, TempZips());
    }

    [Fact]
    public void MainRejectsAPatchWithAnotherChecksum()
    {
        File.WriteAllText(At(Program.VersionFile), "1");
        Offer(5, RulesTests.MakeZip("data/new.txt"), Digest(RulesTests.MakeZip("data/other.txt")));

        RunMain(null, DialogResult.No);

        Assert.Equal(new[] { "Nie udalo sie zainstalowac aktualizacji.\n\nPobrana aktualizacja ma nieprawidlowa sume SHA-256.\n\nUruchomic klienta mimo to?" }, prompts);
        Assert.Contains("Update failed.", shown);
        Assert.Equal("1", File.ReadAllText(At(Program.VersionFile)));
        Assert.False(Directory.Exists(At("data")));
        Assert.Equal("", GameLog(500));
        Assert.Equal(zipsBefore, TempZips());
    }

    [Fact]
    public void MainOffersTheGameWhenTheCheckFails()
    {
        // Nothing listens yet, so the manifest can't be fetched.
        RunMain(null, DialogResult.Yes);
        Assert.Equal(startedHere, GameLog(5000));

        File.Delete(At("game-started.log"));
        Offer(5, RulesTests.MakeZip("data/new.txt"), null);
        RunMain(null, DialogResult.Yes);
        Assert.Equal(startedHere, GameLog(5000));

        Assert.Equal(2, prompts.Count);
        Assert.All(prompts, prompt => Assert.StartsWith("Nie udalo sie sprawdzic aktualizacji.\n\n", prompt));
        Assert.Contains("manifest aktualizacji jest niekompletny", prompts[1]);
        Assert.Empty(shown);
    }

    [Fact]
    public void CancelOrClosingStopsTheDownloadAndStartsNothing()
    {
        File.WriteAllText(At(Program.VersionFile), "1");
        server.Slow = true;
        Offer(5, RulesTests.MakeZip("data/new.txt"), "0");
        bool cancelled = false;

        RunMain(form =>
        {
            if (cancelled || !shown.Any(text => text.Contains(" MB / "))) return;
            cancelled = true;
            form.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
        });
        Assert.True(cancelled);
        Assert.Empty(prompts);

        // Closing asks first: No keeps the download going, Yes cancels it. The close is posted, as
        // a click on the window's X would be, so the timer can answer the prompt it raises.
        int closes = 0;
        RunMain(form =>
        {
            if (closes > prompts.Count || !shown.Any(text => text.Contains(" MB / "))) return;
            if (closes++ < 2) form.BeginInvoke(new Action(form.Close));
        }, DialogResult.No, DialogResult.Yes);
        Assert.Equal(new[] { "Aktualizacja jest w trakcie.\nNa pewno przerwac?", "Aktualizacja jest w trakcie.\nNa pewno przerwac?" }, prompts);

        Assert.Equal("1", File.ReadAllText(At(Program.VersionFile)));
        Assert.Equal("", GameLog(500));
        Assert.Equal(zipsBefore, TempZips());
    }

    private string At(string path)
    {
        return Path.Combine(baseDir, path);
    }

    private void Offer(int version, byte[] patch, string sha256)
    {
        server.Files["/patch.zip"] = patch;
        server.Files["/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":" + version + ",\"patchUrl\":\"http://127.0.0.1:8732/patch.zip\",\"sha256\":" +
            (sha256 == null ? "null" : "\"" + sha256.Replace("\n", "\\n") + "\"") + "}");
        server.Start();
    }

    // Mono's Windows Forms marshals to the thread that first used it, so, as in the program, every
    // Main of the run goes to one thread.
    private static readonly BlockingCollection<Action> uiThreadWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (Action action in work.GetConsumingEnumerable())
                action();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return work;
    }

    // Runs Program.Main on the UI thread, where a timer answers each prompt with the next of the
    // answers (closing it when none is left), notes what the updater window shows and hands the
    // window to whileUpdating.
    private void RunMain(Action<Form> whileUpdating, params DialogResult[] answers)
    {
        var pending = new Queue<DialogResult>(answers);
        var done = new ManualResetEventSlim();
        uiThreadWork.Add(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (text == null)
                    {
                        foreach (Control control in form.Controls)
                            shown.Add(control.Text);
                        if (whileUpdating != null) whileUpdating(form);
                    }
                    else if (form.Visible)
                    {
                        prompts.Add((string)text.GetValue(form));
                        string answer = pending.Count > 0 ? pending.Dequeue().ToString() : null;
                        if (answer == null) form.Close();
                        else form.Controls.OfType<Button>().First(b => b.Text == answer).PerformClick();
                    }
                }
            };
            timer.Start();
            try { Program.Main(); } finally { timer.Dispose(); done.Set(); }
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "Program.Main did not end.");
    }

    // The stand-in client's log of where it was started, once it has run, or "".
    private string GameLog(int waitMs)
    {
        for (int waited = 0; ; waited += 100)
        {
            string text = File.Exists(At("game-started.log")) ? File.ReadAllText(At("game-started.log")) : "";
            if (text != "" || waited >= waitMs) return text;
            Thread.Sleep(100);
        }
    }

    private static string[] TempZips()
    {
        return Directory.GetFiles(Path.GetTempPath(), "Prirevia_update_*.zip");
    }

    private static string Digest(byte[] data)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    // The patch server on 127.0.0.1:8732, as app.config names it: it answers the paths in Files one
    // request at a time; when Slow, the patch is a long download that trickles in until the launcher
    // hangs up.
    private sealed class PatchServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public bool Slow;
        private readonly HttpListener listener = new HttpListener();

        public void Start()
        {
            listener.Prefixes.Add("http://127.0.0.1:8732/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true) Answer(listener.GetContext());
                }
                catch (HttpListenerException)
                {
                    // Closed at the end of the test.
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] body = Slow && path == "/patch.zip" ? new byte[10 << 20] : Files[path];
            try
            {
                context.Response.ContentLength64 = body.Length;
                for (int at = 0; at < body.Length; at += 64 << 10)
                {
                    context.Response.OutputStream.Write(body, at, Math.Min(64 << 10, body.Length - at));
                    if (Slow) Thread.Sleep(100);
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // The launcher hung up.
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
