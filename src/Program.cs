/*
 * Launches the update window, as the main form or, with --startup, under a bare Application.Run
 * loop that FormClosed ends, returning first if auto-start is off or this boot was already
 * checked.
 */
using System;
using System.Windows.Forms;

namespace WelveNor
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool startup = Array.IndexOf(args, "--startup") >= 0;
            int delayMs = -1;
            if (startup)
            {
                if (!UpdateForm.IsWindowsStartupEnabledStatic() || UpdateForm.HasAlreadyCheckedCurrentBootSession()) return;
                // Waits out the rest of 15 minutes of uptime, and never less than 1000 ms once
                // uptime has passed that mark.
                delayMs = (int)Math.Max(1000L, UpdateForm.STARTUP_DELAY_15_MIN_MS - UpdateForm.GetSystemUptimeMs());
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UpdateForm form = new UpdateForm(startup, delayMs);
            if (!startup)
            {
                Application.Run(form);
                return;
            }
            form.FormClosed += (s, e) => Application.ExitThread();
            form.Show();
            Application.Run();
            form.Close();
        }
    }
}
