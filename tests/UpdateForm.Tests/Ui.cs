using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateForm.Tests
{
    /// <summary>Every test class that drives the window joins this collection; it stops the server at the end.</summary>
    [CollectionDefinition("window")]
    public class WindowCollection : ICollectionFixture<WindowCollection.Server>
    {
        public class Server : IDisposable
        {
            public void Dispose()
            {
                Ui.StopServer();
            }
        }
    }

    /// <summary>Runs the program's window in a temp home, working folder and registry, and drives it.</summary>
    public static class Ui
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "meltezo-tests");
        public static string AppData { get { return Path.Combine(Root, "home", ".config"); } }

        public static string Packages { get { return Path.Combine(Root, "packages"); } }
        static readonly int Port = FreePort();
        static Process server;

        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home", ".local", "share"));
            Environment.SetEnvironmentVariable("R2_PUBLIC_BASE", "http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("R2_MANIFEST_URL", "http://127.0.0.1:" + Port + "/manifest.json");
        }

        /// <summary>Starts the plugin server's stand-in on <see cref="Packages"/> and waits until it answers.</summary>
        public static void StartServer()
        {
            if (server != null) return;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StorageServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", exe, Packages, Port)) { UseShellExecute = false });
            Pump(() =>
            {
                try { using (var client = new WebClient()) client.DownloadString(Environment.GetEnvironmentVariable("R2_MANIFEST_URL")); return true; }
                catch (WebException) { return false; }
            });
        }

        public static void StopServer()
        {
            if (server == null) return;
            server.Kill();
            server.WaitForExit();
            server = null;
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A new working folder and ApplicationData, and no settings in the registry.</summary>
        public static void Reset()
        {
            string run = Path.Combine(Root, "run");
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(run);
            Directory.CreateDirectory(Packages);
            Directory.SetCurrentDirectory(run);
            StartServer();
            Registry.CurrentUser.DeleteSubKeyTree("Software\\MelteZo", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft", false);
        }

        public static string Plugins(string year)
        {
            string dir = Path.Combine(AppData, "SketchUp", "SketchUp " + year, "SketchUp", "Plugins");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Builds the SketchUp stand-in where the program looks for that year's SketchUp.exe.</summary>
        public static void SketchUp(string year)
        {
            string exe = Path.Combine("SketchUp", "SketchUp " + year, "SketchUp.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            string source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/sketchup.c"));
            Process.Start(new ProcessStartInfo("cc", string.Format("-o \"{0}\" \"{1}\"", exe, source)) { UseShellExecute = false }).WaitForExit();
        }

        public static Process[] RunningSketchUps()
        {
            return Process.GetProcessesByName("SketchUp");
        }

        public static void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>A package on the server: entries given as path, content pairs, padded past the 50,000 bytes
        /// that an update accepts unless <paramref name="small"/>.</summary>
        public static void Package(string name, bool small, params string[] entries)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Packages, name), ZipArchiveMode.Create))
            {
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open())) writer.Write(entries[i + 1]);
                }
                if (small) return;
                byte[] padding = new byte[60000];
                new Random(1).NextBytes(padding);
                using (Stream stream = zip.CreateEntry("padding.bin", CompressionLevel.NoCompression).Open()) stream.Write(padding, 0, padding.Length);
            }
        }

        /// <summary>Leaves only the named plugins checked, then starts the update and confirms it.</summary>
        public static void Update(WelveNor.UpdateForm form, params string[] plugins)
        {
            foreach (ListViewItem item in Find<ListView>(form).Items)
            {
                item.Checked = plugins.Any(p => item.Text.StartsWith(p));
            }
            Answer("Yes");
            Find<Button>(form, "🚀").PerformClick();
            Timer done = Answer("OK");
            Pump(() => !done.Enabled);
            Check(form);
        }

        /// <summary>Clicks "Kiểm Tra Lại" and waits for the check to end.</summary>
        public static void Check(WelveNor.UpdateForm form)
        {
            Button check = Find<Button>(form, "🔍");
            check.PerformClick();
            Pump(() => check.Enabled);
        }

        public static string Log(Control form)
        {
            return Find<RichTextBox>(form).Text;
        }

        /// <summary>Starts the form hidden as Program does for --startup, with a short wait before its check.</summary>
        public static WelveNor.UpdateForm Silent()
        {
            var form = new WelveNor.UpdateForm(true, 300);
            form.FormClosed += (s, e) => Application.ExitThread();
            form.Show();
            return form;
        }

        /// <summary>Runs <paramref name="run"/> (a message loop, or Program.Main); false if it had not ended by
        /// itself after <paramref name="timeoutMs"/>, when the loop is ended for it.</summary>
        public static bool EndsByItself(Action run, int timeoutMs = 20000)
        {
            bool ended = true;
            using (var guard = new Timer { Interval = timeoutMs })
            {
                guard.Tick += (s, e) => { ended = false; guard.Stop(); Application.ExitThread(); };
                guard.Start();
                run();
            }
            return ended;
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
