/*
 * Checks that the form launches and closes SketchUp per year, using executables built under the
 * working folder's SketchUp tree where the form looks for them. Spawned processes are killed at
 * the end because they outlive the form.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UpdateForm.Tests
{
    [Collection("window")]
    public class SketchUpTests
    {
        [Fact]
        public void OpensTheSelectedSketchUp()
        {
            Ui.Reset();
            Ui.Plugins("2023");
            Ui.Plugins("2022");
            // Only 2023 gets an executable, so 2022, listed second, leaves the open button
            // disabled.
            Ui.SketchUp("2023");
            using (var form = Ui.Open())
            {
                Button open = Ui.Find<Button>(form, "▶");
                Assert.True(open.Enabled);
                Assert.Empty(Ui.RunningSketchUps());
                open.PerformClick();
                Ui.Pump(() => Ui.RunningSketchUps().Any());
                Assert.Contains("SketchUp 2023", Ui.RunningSketchUps().Single().MainModule.FileName);

                Ui.Find<ComboBox>(form).SelectedIndex = 1;
                Assert.False(open.Enabled);
            }
            // Launched SketchUp processes outlive the form, so they are killed here.
            foreach (Process sketchUp in Ui.RunningSketchUps()) sketchUp.Kill();
        }
    
        [Fact]
        public void AnUpdateClosesTheRunningSketchUpOfThatYearFirst()
        {
            Ui.Reset();
            Ui.Write(Path.Combine(Ui.Plugins("2024"), "mn_design.rb"), "VERSION = '0.3.0'");
            Ui.Package("MN_Design_0.4.0.rbz", false, "mn_design.rb", "VERSION = '0.4.0'");
            Ui.SketchUp("2024");
            Ui.SketchUp("2023");
            // These relative paths resolve in the run folder that Reset made current.
            Process running = Process.Start(Path.GetFullPath("SketchUp/SketchUp 2024/SketchUp.exe"));
            Process other = Process.Start(Path.GetFullPath("SketchUp/SketchUp 2023/SketchUp.exe"));
            using (var form = Ui.Open())
            {
                Ui.Update(form, "MN Design");
                // Only the year whose plugins were updated is closed, with its PID logged; 2023
                // keeps running.
                Assert.True(running.HasExited);
                Assert.False(other.HasExited);
                Assert.Contains(string.Format("Phát hiện SketchUp (PID {0}) đang chạy", running.Id), Ui.Log(form));
                Assert.Contains("Đã đóng SketchUp an toàn.", Ui.Log(form));
            }
            other.Kill();
        }
    }
}
