using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using WelveNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateForm.Tests
{
    /// <summary>Runs the program's window in a temp home, working folder and registry, and drives it.</summary>
    public static class Ui
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "meltezo-tests-" + Process.GetCurrentProcess().Id);
        public static string AppData { get { return Path.Combine(Root, "home", ".config"); } }

        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home", ".local", "share"));
        }

        /// <summary>A new working folder and ApplicationData, and no settings in the registry.</summary>
        public static void Reset()
        {
            string run = Path.Combine(Root, "run");
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(run);
            Directory.SetCurrentDirectory(run);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\MelteZo", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft", false);
        }

        public static string Plugins(string year)
        {
            string dir = Path.Combine(AppData, "SketchUp", "SketchUp " + year, "SketchUp", "Plugins");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Opens the window as Program does in normal mode and waits for its first check.</summary>
        public static WelveNor.UpdateForm Open()
        {
            var form = new WelveNor.UpdateForm(false, -1);
            form.Show();
            Pump(() => Find<Button>(form, "🔍").Enabled && Find<ListView>(form).Items.Count > 0);
            return form;
        }

        /// <summary>Clicks the button whose text holds <paramref name="button"/> in the next dialog that opens, as a person would.</summary>
        public static Timer Answer(string button)
        {
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (open is WelveNor.UpdateForm || !open.Visible) continue;
                    Button b = All(open).OfType<Button>().FirstOrDefault(c => c.Text.Replace("&", "").Contains(button));
                    if (b != null) { timer.Stop(); b.PerformClick(); }
                }
            };
            timer.Start();
            return timer;
        }

        public static void Pump(Func<bool> until, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        public static T Find<T>(Control root, string textStart = "") where T : Control
        {
            return All(root).OfType<T>().First(c => c.Text.StartsWith(textStart, StringComparison.Ordinal));
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in All(c)) yield return child;
            }
        }
    }
}
