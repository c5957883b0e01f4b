using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs Program.Main as the program does: the install folder is the folder that holds Prirevia.exe,
// the test's output folder.
public class LauncherTests : IDisposable
{
    private readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;

    public LauncherTests()
    {
        Reset();
    }

    public void Dispose()
    {
        Reset();
    }

    private void Reset()
    {
        File.Delete(Path.Combine(baseDir, Program.VersionFile));
        if (Directory.Exists(Path.Combine(baseDir, "runtime")))
            Directory.Delete(Path.Combine(baseDir, "runtime"), true);
    }

    [Fact]
    public void MainWithoutTheGameClientShowsTheErrorAndEnds()
    {
        List<string> prompts = RunMain(DialogResult.OK);

        Assert.Equal(new[] { "Nie znaleziono silnika klienta:\nruntime\\otclient_gl_x64.exe" }, prompts);
        Assert.False(File.Exists(Path.Combine(baseDir, Program.VersionFile)));
    }

    // Program.Main runs on a thread of its own; a timer on that thread answers each prompt with the
    // next of the answers and returns the prompts' texts.
    private static List<string> RunMain(params DialogResult[] answers)
    {
        var prompts = new List<string>();
        var pending = new Queue<DialogResult>(answers);
        var thread = new Thread(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (text == null || !form.Visible) continue;
                    prompts.Add((string)text.GetValue(form));
                    DialogResult answer = pending.Count > 0 ? pending.Dequeue() : DialogResult.Cancel;
                    form.Controls.OfType<Button>().First(b => b.DialogResult == answer).PerformClick();
                }
            };
            timer.Start();
            Program.Main();
            timer.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "Program.Main did not end.");
        return prompts;
    }
}
