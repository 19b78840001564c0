/*
 * Drives the update window against a local package server. Each test resets the temp home, writes
 * installed plugin files and .rbz packages, opens the form normally or silently, then reads the
 * list rows, the log and the disk. Packages are padded past 50,000 bytes unless marked small, and
 * that padding sets both their listed size and whether an update accepts them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UpdateForm.Tests
{
    [Collection("window")]
    public class ServerTests
    {
        /// <summary>
        /// Returns a row's sub-item texts after the name column, in this order: local version,
        /// server version, size and status.
        /// </summary>
        static string[] Row(ListView list, int index)
        {
            return list.Items[index].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text).ToArray();
        }

        [Fact]
        public void ChecksLocalVersionsAgainstTheManifest()
        {
            Ui.Reset();
            string plugins = Ui.Plugins("2024");
            Ui.Write(Path.Combine(plugins, "mn_design.rb"), "VERSION = \"0.3.0\"");
            Ui.Write(Path.Combine(plugins, "mn_gcode", "bootstrap.rb"), "EXTENSION_VERSION = '0.5.1'");
            Ui.Write(Path.Combine(plugins, "mn_check.rb"), "VERSION = '2.0'");
            // Of the two MN_Design packages, the row must report 0.4.0, the higher version.
            Ui.Package("MN_Design_0.3.9.rbz", false);
            Ui.Package("MN_Design_0.4.0.rbz", false);
            Ui.Package("MN_GClass_0.5.1.rbz", true);
            Ui.Package("MN_Class_v1.2.rbz", true);
            Ui.Package("MN_CheckDoor_1.0.5.rbz", true);
            using (var form = Ui.Open())
            {
                ListView list = Ui.Find<ListView>(form);
                // 0.3.0 installed against 0.4.0 is behind. The 60,000 stored padding bytes make
                // about 0.06 MB, shown as 0.1 MB, while unpadded packages show 0.0 MB.
                Assert.Equal(new[] { "0.3.0", "0.4.0", "0.1 MB", "⚡ CÓ BẢN MỚI" }, Row(list, 0));
                // The Gcode local version comes from EXTENSION_VERSION in mn_gcode/bootstrap.rb,
                // which equals the package's 0.5.1.
                Assert.Equal(new[] { "0.5.1", "0.5.1", "0.0 MB", "✅ ĐÃ MỚI NHẤT" }, Row(list, 1));
                // No mn_class file is installed, so the local and status columns both read as not
                // installed, and the v of v1.2 is dropped.
                Assert.Equal(new[] { "Chưa cài đặt", "1.2", "0.0 MB", "Chưa cài đặt" }, Row(list, 2));
                // A local 2.0 above the server's 1.0.5 still counts as up to date.
                Assert.Equal(new[] { "2.0", "1.0.5", "0.0 MB", "✅ ĐÃ MỚI NHẤT" }, Row(list, 3));
                // Only the Design row counts as behind; the uninstalled Class row is not counted.
                Assert.Equal("⚡ THÔNG BÁO: Phát hiện 1 plugin có phiên bản mới tại SketchUp 2024! Sẵn sàng cập nhật.", Ui.Find<Label>(form, "⚡ THÔNG BÁO").Text);

                // With the server stopped, a re-check must log the connection warning and fall
                // back to the version, size and status values asserted below.
                Ui.StopServer();
                Ui.Check(form);
                Assert.Contains("Cảnh báo kết nối Sever Mộc Nguyên Class", Ui.Log(form));
                Assert.Equal(new[] { "0.3.0", "0.3.2.8", "Đám mây", "Chưa cài đặt" }, new[] { Row(list, 0)[0], Row(list, 0)[1], Row(list, 0)[2], Row(list, 2)[3] });
            }
            // Reset would also start the server, because StartServer does nothing while one is
            // already running.
            Ui.StartServer();
        }
    
        [Fact]
        public void UpdatesTheChosenPluginsAndKeepsTheUserSettings()
        {
            Ui.Reset();
            string plugins = Ui.Plugins("2024");
            Ui.Write(Path.Combine(plugins, "mn_design.rb"), "VERSION = '0.3.0'");
            // An extra mn_class_design.rb and a stale mn_design/old.rb are both gone after the
            // update, which shows the old files are cleared.
            Ui.Write(Path.Combine(plugins, "mn_class_design.rb"), "");
            Ui.Write(Path.Combine(plugins, "mn_design", "old.rb"), "");
            // This data must survive the update: the installed account.json, even though the
            // package ships {}, and the public gcode settings.
            Ui.Write(Path.Combine(plugins, "mn_class", "account.json"), "{\"mine\":1}");
            string publicSettings = Path.Combine("C:\\Users\\Public\\MN_Class\\Settings");
            Ui.Write(Path.Combine(publicSettings, "mn_gcode.json"), "{\"mine\":1}");
            // The data/config files are not installed. Instead, mn_design_settings.json becomes
            // the public mn_design.json, with layers.json nested under sub_settings.
            Ui.Package("MN_Design_0.4.0.rbz", false,
                "mn_design.rb", "VERSION = '0.4.0'",
                "mn_design/main.rb", "",
                "mn_design/data/config/mn_design_settings.json", "{\"unit\":\"mm\"}",
                "mn_design/data/config/layers.json", "{\"wall\":1}");
            Ui.Package("MN_GClass_0.4.0.rbz", false,
                "mn_gcode.rb", "VERSION = '0.4.0'",
                "mn_gcode/data/setting.json", "{\"tool\":6}");
            // The installer.rb line with rm_rf must land commented out with a leading '# '.
            Ui.Package("MN_Class_1.2.0.rbz", false,
                "mn_class.rb", "VERSION = '1.2.0'",
                "mn_class/account.json", "{}",
                "mn_class/data/installer.rb", "FileUtils.rm_rf(File.join(cache_dir, f))");
            using (var form = Ui.Open())
            {
                // Leaves only these rows checked, confirms with Yes, dismisses the final OK and
                // re-runs the check before the asserts.
                Ui.Update(form, "MN Design", "MN Gcode", "MN Class");

                Assert.Contains("CẬP NHẬT HOÀN TẤT 100%", Ui.Log(form));
                Assert.False(File.Exists(Path.Combine(plugins, "mn_class_design.rb")));
                Assert.False(File.Exists(Path.Combine(plugins, "mn_design", "old.rb")));
                Assert.True(File.Exists(Path.Combine(plugins, "mn_design", "main.rb")));
                Assert.False(Directory.Exists(Path.Combine(plugins, "mn_design", "data", "config")));
                Assert.False(File.Exists(Path.Combine(plugins, "mn_gcode", "data", "setting.json")));
                Assert.Equal("{\"unit\":\"mm\",\"sub_settings\":{\"layers.json\":{\"wall\":1}}}", File.ReadAllText(Path.Combine(publicSettings, "mn_design.json")));
                Assert.Equal("{\"mine\":1}", File.ReadAllText(Path.Combine(publicSettings, "mn_gcode.json")));
                Assert.Equal("{\"mine\":1}", File.ReadAllText(Path.Combine(plugins, "mn_class", "account.json")));
                Assert.Equal("# FileUtils.rm_rf(File.join(cache_dir, f))", File.ReadAllText(Path.Combine(plugins, "mn_class", "data", "installer.rb")));
                Assert.Equal(new[] { "0.4.0", "0.4.0", "1.2.0" }, Enumerable.Range(0, 3).Select(i => Row(Ui.Find<ListView>(form), i)[0]));
            }
        }

        [Fact]
        public void RefusesAPackageUnder50000BytesAndKeepsTheOldPluginAndSettings()
        {
            Ui.Reset();
            string plugins = Ui.Plugins("2024");
            Ui.Write(Path.Combine(plugins, "mn_class", "account.json"), "{\"mine\":1}");
            Ui.Write(Path.Combine(plugins, "mn_checkdoor.rb"), "VERSION = '1.0.0'");
            // The Class package is padded and valid; CheckDoor is small, under the 50,000-byte
            // floor.
            Ui.Package("MN_Class_1.2.0.rbz", false, "mn_class.rb", "VERSION = '1.2.0'", "mn_class/account.json", "{}");
            Ui.Package("MN_CheckDoor_1.1.0.rbz", true, "mn_checkdoor.rb", "VERSION = '1.1.0'");
            using (var form = Ui.Open())
            {
                Ui.Update(form, "MN Class", "MN Check");
                Assert.Contains("LỖI CẬP NHẬT: Tệp tải về MN_CheckDoor_1.1.0.rbz không hợp lệ", Ui.Log(form));
                // The refused package leaves the installed file and the account data as they were.
                Assert.Equal("VERSION = '1.0.0'", File.ReadAllText(Path.Combine(plugins, "mn_checkdoor.rb")));
                Assert.Equal("{\"mine\":1}", File.ReadAllText(Path.Combine(plugins, "mn_class", "account.json")));
            }
        }
    
        [Fact]
        public void SilentStartShowsTheToastWhenAnInstalledPluginIsBehind()
        {
            Ui.Reset();
            Ui.Write(Path.Combine(Ui.Plugins("2024"), "mn_design.rb"), "VERSION = '0.3.0'");
            Ui.Package("MN_Design_0.4.0.rbz", true);
            using (var form = Ui.Silent())
            {
                Form toast = null;
                // Waits for a window whose title ends with the notice text while the main form
                // stays hidden.
                Ui.Pump(() => (toast = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("Thông Báo Cập Nhật"))) != null);
                Assert.False(form.Visible);
                Assert.True(WelveNor.UpdateForm.HasAlreadyCheckedCurrentBootSession());
                Assert.Contains("MN Design:  v0.3.0  ➔  v0.4.0", Ui.Find<Label>(toast, "  ⚡").Text);

                // The toast's button reveals the main form and disposes the toast.
                Ui.Find<Button>(toast, "🚀 Mở & Cập Nhật Ngay").PerformClick();
                Assert.True(form.Visible);
                Assert.True(toast.IsDisposed);
            }
        }

        [Fact]
        public void SilentStartExitsWhenNothingIsBehind()
        {
            Ui.Reset();
            Ui.Write(Path.Combine(Ui.Plugins("2024"), "mn_design.rb"), "VERSION = '0.4.0'");
            Ui.Package("MN_Design_0.4.0.rbz", true);
            using (Ui.Silent())
            {
                // Nothing is behind, so the form closes itself and Silent's FormClosed handler
                // ends the loop before 20 s.
                Assert.True(Ui.EndsByItself(Application.Run));
                Assert.True(WelveNor.UpdateForm.HasAlreadyCheckedCurrentBootSession());
            }
        }
    
        [Fact]
        public void CopiesTheSessionToTheOtherFoldersAndNamesTheAccount()
        {
            Ui.Reset();
            string solution = Path.Combine(Ui.AppData, "MN_Solution");
            // The leading space and capitals in the email must appear trimmed and lowercased in
            // the log, with v3 taken from the public manifest.json.
            string session = "{\"access_token\":\"t\",\"user\":{\"email\":\" Thu@Example.com\"}}";
            Ui.Write(Path.Combine(solution, "MN_Class_Gcode", "session.json"), session);
            Ui.Write(Path.Combine("C:\\Users\\Public\\MN_Class\\Settings", "manifest.json"), "{\"version\":3}");
            using (var form = Ui.Open())
            {
                foreach (string folder in new[] { "MN_Class", "Shared", "MN_Class_Design" })
                {
                    // The session written only under MN_Class_Gcode is copied unchanged into each
                    // other folder.
                    Assert.Equal(session, File.ReadAllText(Path.Combine(solution, folder, "session.json")));
                }
                Assert.Contains("Tài khoản MN_Class: thu@example.com (v3)", Ui.Log(form));
            }
        }
    }
}
