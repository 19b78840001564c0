/*
 * Tests the window's own settings. These cover the SketchUp year list and its default, the folder
 * label and browse entry, the select-all buttons and start button text, and the registry values
 * behind the startup and reinstall checkboxes. The last test checks that Program.Main returns at
 * once when a startup run is off or already done this boot.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using WelveNor;
using Xunit;

namespace UpdateForm.Tests
{
    [Collection("window")]
    public class WindowTests
    {
        [Fact]
        public void ListsYearsNewestFirstAndSelectsTheOneWithAPlugin()
        {
            Ui.Reset();
            string marked = Ui.Plugins("2021");
            Ui.Plugins("2023");
            // 2021 holds a known plugin file, so it is selected at index 1 even though 2023 is
            // listed first.
            File.WriteAllText(Path.Combine(marked, "mn_checkdoor.rb"), "");
            using (var form = Ui.Open())
            {
                ComboBox combo = Ui.Find<ComboBox>(form);
                Assert.Equal(new[] { "SketchUp 2023", "SketchUp 2021" }, combo.Items.Cast<SketchUpInstall>().Select(s => s.Name));
                Assert.Equal(1, combo.SelectedIndex);
                Assert.Equal("📁 Thư mục Plugins: " + marked, Ui.Find<Label>(form, "📁").Text);
            }
        }

        [Fact]
        public void OffersTheDefaultEntryWhenNoSketchUpFolderExists()
        {
            Ui.Reset();
            using (var form = Ui.Open())
            {
                ComboBox combo = Ui.Find<ComboBox>(form);
                // With no year folder, the list has a single default 2024 entry.
                Assert.Equal("SketchUp 2024 (Mặc định)", ((SketchUpInstall)combo.Items.Cast<object>().Single()).Name);
            }
        }

        [Fact]
        public void ChangingTheVersionOrBrowsingShowsThatFolder()
        {
            Ui.Reset();
            Ui.Plugins("2022");
            string other = Ui.Plugins("2020");
            using (var form = Ui.Open())
            {
                // Index 1 is 2020, because the newer 2022 comes first.
                Ui.Find<ComboBox>(form).SelectedIndex = 1;
                Assert.Equal("📁 Thư mục Plugins: " + other, Ui.Find<Label>(form, "📁").Text);

                // OK accepts the folder dialog. The result is a third entry, placed first and
                // named after the 2020 folder.
                Ui.Answer("OK");
                Ui.Find<Button>(form, "📁").PerformClick();
                ComboBox combo = Ui.Find<ComboBox>(form);
                Assert.Equal(3, combo.Items.Count);
                Assert.Equal(0, combo.SelectedIndex);
                Assert.Equal("SketchUp Tùy Chọn (SketchUp 2020)", ((SketchUpInstall)combo.SelectedItem).Name);
            }
        }

        [Fact]
        public void SelectAllAndDeselectAllDriveTheStartButton()
        {
            Ui.Reset();
            using (var form = Ui.Open())
            {
                Button start = Ui.Find<Button>(form, "🚀");
                Ui.Find<Button>(form, "Bỏ Chọn Hết").PerformClick();
                Assert.False(start.Enabled);
                Assert.Equal("🚀 CHƯA CHỌN PLUGIN NÀO", start.Text);
                Assert.All(Ui.Find<ListView>(form).Items.Cast<ListViewItem>(), i => Assert.False(i.Checked));

                // The list holds four rows even with nothing installed or served, hence the count
                // of 4.
                Ui.Find<Button>(form, "Chọn Tất Cả").PerformClick();
                Assert.True(start.Enabled);
                Assert.Equal("🚀 BẮT ĐẦU CẬP NHẬT (4 MỤC)", start.Text);
            }
        }

        [Fact]
        public void CheckboxesKeepTheirSettingsAndTheRunKey()
        {
            Ui.Reset();
            // An empty Run key is created here. Opening the form writes a value into it that
            // points at a copy of the program under XDG_DATA_HOME.
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            string copy = Path.Combine(Ui.Root, "home", ".local", "share", "MelteZo", "MelteZo.exe");
            using (var form = Ui.Open())
            {
                Assert.Equal("\"" + copy + "\" --startup", Value(RunKey, "MelteZo"));
                Assert.True(File.Exists(copy));

                CheckBox startup = Ui.Find<CheckBox>(form, "Khởi động");
                // Unchecking deletes the Run value and stores 0 under Software\MelteZo.
                startup.Checked = false;
                Ui.Find<CheckBox>(form, "Cài đặt lại").Checked = false;
                Assert.Null(Value(RunKey, "MelteZo"));
                Assert.Equal(0, Value("Software\\MelteZo", "AutoStartupEnabled"));
                Assert.Equal(0, Value("Software\\MelteZo", "ForceReinstallEnabled"));

                startup.Checked = true;
                Assert.Equal("\"" + copy + "\" --startup", Value(RunKey, "MelteZo"));
            }
            // A fresh form reads the stored reinstall setting back as unchecked.
            using (var again = Ui.Open())
            {
                Assert.False(Ui.Find<CheckBox>(again, "Cài đặt lại").Checked);
            }
        }

        const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        /// <summary>
        /// Reads a value under the current user's hive; GetValue gives null for a missing name.
        /// </summary>
        static object Value(string key, string name)
        {
            using (RegistryKey opened = Registry.CurrentUser.OpenSubKey(key))
            {
                return opened.GetValue(name);
            }
        }

        [Fact]
        public void SilentStartDoesNothingWhenOffOrAlreadyCheckedThisBoot()
        {
            // Program.Main returns at once; a silent start would wait at least a second before its check.
            Ui.Reset();
            // An already-checked boot makes Main return before showing anything.
            WelveNor.UpdateForm.MarkCurrentBootSessionChecked();
            Assert.True(Ui.EndsByItself(() => Program.Main(new[] { "--startup" }), 800));

            Ui.Reset();
            using (var form = Ui.Open())
            {
                // Turning startup off is the other early return, and the form is disposed before
                // Main runs.
                Ui.Find<CheckBox>(form, "Khởi động").Checked = false;
            }
            Assert.True(Ui.EndsByItself(() => Program.Main(new[] { "--startup" }), 800));
        }
    }
}
