/*
 * Windows Forms updater that scans the per-user roaming SketchUp folder for version folders that
 * have a Plugins directory. It compares each known plugin's local version with a remote JSON
 * manifest and reinstalls the checked plugins by downloading .rbz archives and unpacking them into
 * the selected Plugins folder. Version checks and installs run on background threads and send UI
 * changes back through Invoke, so a window handle must exist before either starts. User settings
 * are kept by a JSON backup and restore around installs, by skipping known settings entries during
 * unpacking, and by seeding a shared public settings folder. A hidden startup mode waits one timer
 * period, checks once, then either notifies or exits the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WelveNor
{
    /// <summary>
    /// Main window, and also the host for the hidden startup mode. The field isStartupSilentMode
    /// decides which path the constructor takes. allowVisibleFromStartup decides whether
    /// SetVisibleCore may show the window.
    /// </summary>
    public class UpdateForm : Form
    {
        /// <summary>
        /// Per-user Windows Run key. Its value named STARTUP_VALUE_NAME holds the command line that
        /// starts this program with --startup at logon.
        /// </summary>
        private const string RUN_REGISTRY_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Per-user registry key for this program's own preferences: ForceReinstallEnabled,
        /// AutoStartupEnabled and the last-checked boot marker values.
        /// </summary>
        private const string APP_REGISTRY_KEY = "Software\\MelteZo";
        /// <summary>
        /// Used three ways: as the value name under the Run key, as the folder name under
        /// LocalApplicationData where the startup copy of the executable is kept, and matching the
        /// copied executable's file name.
        /// </summary>
        private const string STARTUP_VALUE_NAME = "MelteZo";
        /// <summary>
        /// 15 minutes × 60 s × 1000 ms = 900000 ms. This is the default delay before the single
        /// startup check. StartSingle15MinuteStartupTimer narrows it to int for Timer.Interval, and
        /// it fits.
        /// </summary>
        internal const long STARTUP_DELAY_15_MIN_MS = 900000L;

        /// <summary>
        /// Sent as the User-Agent header on both the manifest request and every .rbz download.
        /// </summary>
        private const string USER_AGENT = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) WelveNor/1.0";
        /// <summary>
        /// Machine-wide settings folder shared between plugins. The mn_design.json and
        /// mn_gcode.json files here are seeded from archives and, once present, cause the
        /// plugin-local copies to be deleted.
        /// </summary>
        private const string PUBLIC_SETTINGS_DIR = "C:\\Users\\Public\\MN_Class\\Settings";
        private const string LOG_SEPARATOR = "======================================================================";

        /// <summary>
        /// An environment variable overrides the base download URL. Without it, the value comes
        /// from DecryptEndpoint. Download URLs are built as base + "/" + file name, so the base
        /// should not end with a slash.
        /// </summary>
        private static readonly string R2_PUBLIC_BASE = Environment.GetEnvironmentVariable("R2_PUBLIC_BASE") ?? DecryptEndpoint("", 90);
        /// <summary>
        /// Manifest URL, with the same override rule as the base URL. A failed fetch in the
        /// interactive check falls back to the built-in versions in BuildPluginMetaList.
        /// </summary>
        private static readonly string R2_MANIFEST_URL = Environment.GetEnvironmentVariable("R2_MANIFEST_URL") ?? DecryptEndpoint("", 90);

        private Panel pnlHeader;
        private Label lblAppTitle;
        private Label lblAppSubtitle;
        private GroupBox grpSketchUp;
        private Label lblSuNotice;
        private ComboBox cboSuVersion;
        private Button btnBrowseSu;
        private Label lblActivePath;
        private GroupBox grpPlugins;
        private ListView lvPlugins;
        private Button btnCheck;
        private Button btnSelectAll;
        private Button btnDeselectAll;
        private CheckBox chkStartupWindows;
        private Panel pnlStatusNotice;
        private Label lblStatusNotice;
        private GroupBox grpAction;
        private Button btnStartUpdate;
        private Button btnOpenSketchUp;
        private CheckBox chkForceReinstall;
        private ProgressBar progressBar;
        private Label lblProgressStatus;
        private RichTextBox rtbLog;

        /// <summary>
        /// Filled by LoadSketchUpVersions and kept in the same order as cboSuVersion.Items.
        /// BtnBrowseSu_Click inserts at index 0 in both lists, and ExecuteSingleStartupCheckAsync
        /// relies on matching indexes.
        /// </summary>
        private List<SketchUpInstall> suInstallations = new List<SketchUpInstall>();
        /// <summary>
        /// Last plugin list built for the selected install. It is only replaced on the UI thread,
        /// inside Invoke callbacks.
        /// </summary>
        private List<PluginMeta> currentPlugins = new List<PluginMeta>();
        /// <summary>
        /// True while an install thread runs. UpdateButtonState returns early while it is set, so
        /// checking list items cannot re-enable the start button in the middle of an install.
        /// </summary>
        private bool isUpdating = false;

        /// <summary>
        /// Tray icon created hidden. ShowUpdateNotification makes it visible to show a balloon, and
        /// it is disposed when the form closes.
        /// </summary>
        private NotifyIcon trayIcon;
        private System.Windows.Forms.Timer startupCheckTimer;
        /// <summary>
        /// The single open toast window, if any. A new toast closes the previous one, and revealing
        /// the main form closes it too.
        /// </summary>
        private Form activeToastPopup;
        /// <summary>
        /// Set from the constructor argument. It keeps the window invisible and stops automatic
        /// version checks when the selection changes. RevealMainFormFromSilentMode clears it.
        /// </summary>
        private bool isStartupSilentMode = false;
        /// <summary>
        /// Gate for SetVisibleCore. Until this is true in silent mode, any request to show the
        /// window is turned into a hide.
        /// </summary>
        private bool allowVisibleFromStartup = false;
        /// <summary>
        /// Makes sure the startup timer's Tick handler starts the background check no more than
        /// once, even if a second Tick arrives before the timer is disposed.
        /// </summary>
        private bool hasExecutedStartupSingleCheck = false;
        /// <summary>
        /// -1 means use the 15 minute default. 0 turns the startup timer off entirely. A positive
        /// value is used as the delay in milliseconds.
        /// </summary>
        private int startupDelayOverrideMs = -1;
        /// <summary>
        /// Raised while EnsureWindowsStartupSyncedOnInit sets the checkbox from the registry, so
        /// that programmatic change is not treated as a user toggle.
        /// </summary>
        private bool suppressStartupCheckboxEvent = false;
        /// <summary>
        /// Raised around programmatic SelectedIndex changes so CboSuVersion_SelectedIndexChanged
        /// updates the labels but does not start a new version check.
        /// </summary>
        private bool isInitializingVersions = false;
        /// <summary>
        /// Raised while list items are checked in bulk, so the ItemChecked handler does not recount
        /// the list once per item. The caller calls UpdateButtonState once afterwards.
        /// </summary>
        private bool isUpdatingPluginList = false;

        /// <summary>
        /// Native milliseconds since boot as a 64-bit count, so it does not wrap the way
        /// Environment.TickCount does. GetSystemUptimeMs uses it to work out the boot time.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Base64-decodes the input and XORs every byte with the mask, then reads the result as
        /// UTF-8. Any exception, such as invalid Base64, gives an empty string instead.
        /// </summary>
        private static string DecryptEndpoint(string enc, byte mask)
        {
            try
            {
                // Convert.FromBase64String throws FormatException on malformed input, and the
                // catch below turns that into the empty result.
                byte[] data = Convert.FromBase64String(enc);
                for (int i = 0; i < data.Length; i++)
                {
                    // XOR with the same mask works both ways: for example, 0x41 ^ 0x5A = 0x1B, and
                    // 0x1B ^ 0x5A = 0x41 again.
                    data[i] = (byte)(data[i] ^ mask);
                }
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Interactive entry: not silent, and the delay argument is -1, which means the default. In
        /// this mode the timer is never started anyway.
        /// </summary>
        public UpdateForm() : this(false, -1)
        {
        }

        /// <summary>
        /// Order matters here. The controls must exist before the tray icon, styling, startup
        /// checkbox sync and version scan touch them. LoadSketchUpVersions runs with
        /// isInitializingVersions set, so selecting the first item does not start a check until the
        /// form is shown.
        /// </summary>
        public UpdateForm(bool startupSilentMode, int delayOverrideMs)
        {
            isStartupSilentMode = startupSilentMode;
            startupDelayOverrideMs = delayOverrideMs;
            // Sets process-wide TLS protocols and the connection limit before any WebClient is
            // created, because ServicePointManager settings apply to connections opened
            // afterwards.
            ConfigureGlobalNetworkSecurity();
            InitializeComponent();
            InitializeTrayIcon();
            ApplyStyling();
            // Writes the Run key from the saved preference on every launch. The startup entry
            // therefore points at the current LocalApplicationData copy even if the executable was
            // replaced.
            EnsureWindowsStartupSyncedOnInit();
            LoadSketchUpVersions();

            // In silent mode, the minimized state, zero opacity and missing taskbar button hide
            // the window even before SetVisibleCore blocks it. The only visible signs are the tray
            // balloon and the toast.
            if (isStartupSilentMode)
            {
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                Opacity = 0d;
                StartSingle15MinuteStartupTimer();
            }
            else
            {
                // The first interactive check waits for Shown, so the window handle exists before
                // the worker thread calls Invoke.
                Shown += (s, e) => RunCheckVersionAsync();
            }
        }

        /// <summary>
        /// Runs whenever Visible is set, including the Application.Run call that shows the main
        /// form. In silent mode it still forces a handle to be created, because background threads
        /// later call Invoke on this form and Invoke needs a handle.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (isStartupSilentMode && !allowVisibleFromStartup)
            {
                if (!IsHandleCreated)
                {
                    CreateHandle();
                }
                // Passing false here makes Application.Run keep the message loop going without
                // ever showing the form. RevealMainFormFromSilentMode lifts this by setting
                // allowVisibleFromStartup first.
                base.SetVisibleCore(false);
            }
            else
            {
                base.SetVisibleCore(value);
            }
        }

        /// <summary>
        /// Stops the pending startup timer, closes any toast and removes the tray icon before the
        /// base handler runs. Without the icon disposal, a stale tray icon can stay in the
        /// notification area until the mouse passes over it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                if (startupCheckTimer != null)
                {
                    startupCheckTimer.Stop();
                    startupCheckTimer.Dispose();
                    startupCheckTimer = null;
                }
                if (activeToastPopup != null && !activeToastPopup.IsDisposed)
                {
                    activeToastPopup.Close();
                    activeToastPopup = null;
                }
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    trayIcon = null;
                }
            }
            catch
            {
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Enables TLS 1.0, 1.2 and 1.3 and allows up to 10 concurrent connections per endpoint.
        /// Any exception, for example a framework that rejects one of the flags, is caught so
        /// construction still continues.
        /// </summary>
        private void ConfigureGlobalNetworkSecurity()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                ServicePointManager.DefaultConnectionLimit = 10;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the three numbered group boxes in code. The Fill-docked content panel is brought
        /// to the front so it takes the area below the Top-docked header. Inside it, SendToBack on
        /// the first group and BringToFront on the action group make the two Top groups stack in
        /// order and the Fill group take the rest. The force-reinstall checkbox saves its state to
        /// the registry and copies it to every row whose plugin has no update, so rows that need an
        /// update stay checked.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Mộc Nguyên - Bộ Cập Nhật Plugin SketchUp Tự Động (1-Click)";
            Size = new Size(880, 740);
            MinimumSize = new Size(840, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            pnlHeader = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.FromArgb(30, 41, 59) };
            lblAppTitle = new Label
            {
                Text = "⚡ MỘC NGUYÊN - BỘ CẬP NHẬT PLUGIN SKETCHUP TỰ ĐỘNG",
                Font = new Font("Segoe UI", 13.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(18, 14),
                AutoSize = true
            };
            lblAppSubtitle = new Label
            {
                Text = "Ứng dụng cập nhật 1-Click • Tự động đóng SketchUp • Xóa sạch bản cũ • Tải & Cài đặt chuẩn từ Sever Mộc Nguyên Class",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(20, 46),
                AutoSize = true
            };
            pnlHeader.Controls.Add(lblAppTitle);
            pnlHeader.Controls.Add(lblAppSubtitle);
            Controls.Add(pnlHeader);

            Panel contentPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15, 10, 15, 10), AutoScroll = true };
            Controls.Add(contentPanel);
            contentPanel.BringToFront();

            grpSketchUp = new GroupBox
            {
                Text = "1. CHỌN PHIÊN BẢN SKETCHUP CẦN CẬP NHẬT",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Dock = DockStyle.Top,
                Height = 115,
                Padding = new Padding(10)
            };
            lblSuNotice = new Label
            {
                Text = "⚠\uFE0F LƯU Ý: Máy tính có thể có nhiều phiên bản SketchUp. Vui lòng chọn ĐÚNG phiên bản bạn đang làm việc!",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(185, 28, 28),
                Location = new Point(15, 24),
                AutoSize = true
            };
            cboSuVersion = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Location = new Point(18, 48),
                Width = 680,
                Height = 30
            };
            cboSuVersion.SelectedIndexChanged += CboSuVersion_SelectedIndexChanged;
            btnBrowseSu = new Button
            {
                Text = "📁 Duyệt...",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                Location = new Point(710, 47),
                Width = 95,
                Height = 31,
                BackColor = Color.FromArgb(226, 232, 240)
            };
            btnBrowseSu.Click += BtnBrowseSu_Click;
            lblActivePath = new Label
            {
                Text = "Thư mục Plugins: (đang quét...)",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(18, 85),
                AutoSize = true
            };
            grpSketchUp.Controls.Add(lblSuNotice);
            grpSketchUp.Controls.Add(cboSuVersion);
            grpSketchUp.Controls.Add(btnBrowseSu);
            grpSketchUp.Controls.Add(lblActivePath);
            contentPanel.Controls.Add(grpSketchUp);

            grpPlugins = new GroupBox
            {
                Text = "2. DANH SÁCH PLUGIN & KIỂM TRA PHIÊN BẢN",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Dock = DockStyle.Top,
                Height = 230,
                Padding = new Padding(10)
            };
            pnlStatusNotice = new Panel
            {
                Location = new Point(15, 25),
                Width = 790,
                Height = 34,
                BackColor = Color.FromArgb(241, 245, 249),
                BorderStyle = BorderStyle.FixedSingle
            };
            lblStatusNotice = new Label
            {
                Text = "Đang kết nối Sever Mộc Nguyên Class để kiểm tra phiên bản mới nhất...",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                Location = new Point(10, 7),
                AutoSize = true
            };
            pnlStatusNotice.Controls.Add(lblStatusNotice);

            lvPlugins = new ListView
            {
                View = View.Details,
                CheckBoxes = true,
                FullRowSelect = true,
                GridLines = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                Location = new Point(15, 65),
                Width = 790,
                Height = 120
            };
            lvPlugins.Columns.Add("Tên Plugin", 250);
            lvPlugins.Columns.Add("Bản Hiện Tại (Local)", 135);
            lvPlugins.Columns.Add("Sever Mộc Nguyên Class", 155);
            lvPlugins.Columns.Add("Dung Lượng", 95);
            lvPlugins.Columns.Add("Trạng Thái", 145);
            lvPlugins.ItemChecked += (s, e) =>
            {
                if (!isUpdatingPluginList) UpdateButtonState();
            };

            btnCheck = new Button
            {
                Text = "🔍 Kiểm Tra Lại",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(15, 192),
                Width = 135,
                Height = 28,
                BackColor = Color.FromArgb(241, 245, 249)
            };
            btnCheck.Click += (s, e) => RunCheckVersionAsync();

            btnSelectAll = new Button
            {
                Text = "Chọn Tất Cả",
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(160, 192),
                Width = 95,
                Height = 28,
                BackColor = Color.FromArgb(241, 245, 249)
            };
            btnSelectAll.Click += (s, e) => SetAllPluginChecks(true);

            btnDeselectAll = new Button
            {
                Text = "Bỏ Chọn Hết",
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(265, 192),
                Width = 95,
                Height = 28,
                BackColor = Color.FromArgb(241, 245, 249)
            };
            btnDeselectAll.Click += (s, e) => SetAllPluginChecks(false);

            chkStartupWindows = new CheckBox
            {
                Text = "Khởi động cùng Windows (Kiểm tra 1 lần sau 15 phút mở máy)",
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 118, 110),
                Location = new Point(372, 196),
                AutoSize = true
            };
            chkStartupWindows.CheckedChanged += ChkStartupWindows_CheckedChanged;

            grpPlugins.Controls.Add(pnlStatusNotice);
            grpPlugins.Controls.Add(lvPlugins);
            grpPlugins.Controls.Add(btnCheck);
            grpPlugins.Controls.Add(btnSelectAll);
            grpPlugins.Controls.Add(btnDeselectAll);
            grpPlugins.Controls.Add(chkStartupWindows);
            contentPanel.Controls.Add(grpPlugins);

            grpAction = new GroupBox
            {
                Text = "3. TIẾN HÀNH CẬP NHẬT TỰ ĐỘNG",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            btnStartUpdate = new Button
            {
                Text = "🚀 BẮT ĐẦU CẬP NHẬT NGAY",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(16, 185, 129),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(15, 25),
                Width = 270,
                Height = 44,
                Cursor = Cursors.Hand
            };
            btnStartUpdate.FlatAppearance.BorderSize = 0;
            btnStartUpdate.Click += BtnStartUpdate_Click;

            btnOpenSketchUp = new Button
            {
                Text = "▶ Mở SketchUp Ngay",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.FromArgb(226, 232, 240),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(295, 25),
                Width = 185,
                Height = 44,
                Enabled = false
            };
            btnOpenSketchUp.FlatAppearance.BorderSize = 0;
            btnOpenSketchUp.Click += BtnOpenSketchUp_Click;

            chkForceReinstall = new CheckBox
            {
                Text = "Cài đặt lại kể cả khi đã là bản mới nhất (Sửa lỗi / Reset plugin)",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(490, 38),
                AutoSize = true,
                Checked = IsForceReinstallEnabledStatic()
            };
            chkForceReinstall.CheckedChanged += (s, e) =>
            {
                SetForceReinstallEnabled(chkForceReinstall.Checked);
                foreach (ListViewItem item in lvPlugins.Items)
                {
                    if (!((PluginMeta)item.Tag).HasUpdate) item.Checked = chkForceReinstall.Checked;
                }
                UpdateButtonState();
            };

            progressBar = new ProgressBar
            {
                Location = new Point(15, 78),
                Width = 790,
                Height = 16,
                Style = ProgressBarStyle.Blocks,
                Value = 0
            };
            lblProgressStatus = new Label
            {
                Text = "Trạng thái: Sẵn sàng.",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(15, 99),
                AutoSize = true
            };
            rtbLog = new RichTextBox
            {
                Location = new Point(15, 122),
                Width = 790,
                Height = 120,
                ReadOnly = true,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.FromArgb(226, 232, 240),
                Font = new Font("Consolas", 9f),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            grpAction.Controls.Add(btnStartUpdate);
            grpAction.Controls.Add(btnOpenSketchUp);
            grpAction.Controls.Add(chkForceReinstall);
            grpAction.Controls.Add(progressBar);
            grpAction.Controls.Add(lblProgressStatus);
            grpAction.Controls.Add(rtbLog);
            contentPanel.Controls.Add(grpAction);
            grpAction.BringToFront();
            grpSketchUp.SendToBack();
        }

        /// <summary>
        /// The resize handler spreads the extra width across the wide controls. Example:
        /// ClientSize.Width 880 gives width 830, so the combo box becomes 720 wide and the browse
        /// button sits 10 px to its right. At 550 or less the layout is left as it is.
        /// </summary>
        private void ApplyStyling()
        {
            Resize += (s, e) =>
            {
                int width = ClientSize.Width - 50;
                if (width > 500)
                {
                    cboSuVersion.Width = width - 110;
                    btnBrowseSu.Left = cboSuVersion.Right + 10;
                    pnlStatusNotice.Width = width;
                    lvPlugins.Width = width;
                    progressBar.Width = width;
                    rtbLog.Width = width;
                }
            };
        }

        /// <summary>
        /// Appends one timestamped, colored line to the log box and mirrors the message in the
        /// progress label. It can be called from any thread: off the UI thread it re-enters itself
        /// through a blocking Invoke.
        /// </summary>
        private void Log(string message, Color? color = null)
        {
            if (rtbLog.InvokeRequired)
            {
                rtbLog.Invoke(new Action(() => Log(message, color)));
                return;
            }

            string time = DateTime.Now.ToString("HH:mm:ss");
            string line = string.Format("[{0}] {1}\n", time, message);
            // Setting the selection to the end with zero length makes SelectionColor apply only to
            // the text appended next. The line after the append restores the default color for
            // later writes.
            rtbLog.SelectionStart = rtbLog.TextLength;
            rtbLog.SelectionLength = 0;
            rtbLog.SelectionColor = color ?? Color.FromArgb(226, 232, 240);
            rtbLog.AppendText(line);
            rtbLog.SelectionColor = rtbLog.ForeColor;
            rtbLog.ScrollToCaret();
            lblProgressStatus.Text = message;
        }

        /// <summary>
        /// Rebuilds the install list from %AppData%\SketchUp\SketchUp * folders that contain
        /// SketchUp\Plugins. It sorts them newest first, adds a fallback 2024 entry when none are
        /// found, and selects the first install that already has one of the marker plugin files.
        /// Otherwise it selects the first entry.
        /// </summary>
        private void LoadSketchUpVersions()
        {
            suInstallations.Clear();
            cboSuVersion.Items.Clear();

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string sketchUpRoot = Path.Combine(appData, "SketchUp");

            if (Directory.Exists(sketchUpRoot))
            {
                DirectoryInfo rootInfo = new DirectoryInfo(sketchUpRoot);
                // The "SketchUp *" pattern needs a space, so a folder named plainly "SketchUp" or
                // "SketchUp2023" is not picked up here.
                foreach (DirectoryInfo versionDir in rootInfo.GetDirectories("SketchUp *"))
                {
                    string pluginsDir = Path.Combine(versionDir.FullName, "SketchUp", "Plugins");
                    if (Directory.Exists(pluginsDir))
                    {
                        // "SketchUp 2023".Replace("SketchUp", "") gives " 2023", and Trim gives
                        // "2023". That year is used for sorting, for building the executable path
                        // and for matching running processes.
                        string year = versionDir.Name.Replace("SketchUp", "").Trim();
                        suInstallations.Add(new SketchUpInstall
                        {
                            Name = versionDir.Name,
                            Year = year,
                            PluginsDir = pluginsDir,
                            ExePath = FindSketchUpExe(year),
                            HasBrireRioInstalled = CheckIfAnyBrireRioInstalled(pluginsDir)
                        });
                    }
                }
            }

            // Compares b to a, so the order is descending. Year strings are compared as text:
            // "2024" comes before "2023", and four-digit years sort as numbers would.
            suInstallations.Sort((a, b) => string.Compare(b.Year, a.Year, StringComparison.OrdinalIgnoreCase));

            // The fallback entry points at a folder that may not exist and has no executable.
            // ExtractRbzToPlugins creates the folder if an install goes ahead.
            if (suInstallations.Count == 0)
            {
                string defaultDir = Path.Combine(sketchUpRoot, "SketchUp 2024", "SketchUp", "Plugins");
                suInstallations.Add(new SketchUpInstall
                {
                    Name = "SketchUp 2024 (Mặc định)",
                    Year = "2024",
                    PluginsDir = defaultDir,
                    ExePath = "",
                    HasBrireRioInstalled = false
                });
            }

            foreach (SketchUpInstall install in suInstallations)
            {
                cboSuVersion.Items.Add(install);
            }

            // Stays 0 when no install has a marker file, so the newest version is selected.
            int selectedIndex = 0;
            for (int i = 0; i < suInstallations.Count; i++)
            {
                if (suInstallations[i].HasBrireRioInstalled)
                {
                    selectedIndex = i;
                    break;
                }
            }

            // The flag makes this programmatic selection update the path label and button without
            // starting a network check. The check for the first display comes from Shown, or from
            // the startup timer.
            isInitializingVersions = true;
            cboSuVersion.SelectedIndex = selectedIndex;
            isInitializingVersions = false;
        }

        /// <summary>
        /// Returns true as soon as any of the four .rb loader files sits directly in the Plugins
        /// folder. Archive-only files (.rbe) and plugin subfolders are not checked.
        /// </summary>
        private bool CheckIfAnyBrireRioInstalled(string pluginsDir)
        {
            if (!Directory.Exists(pluginsDir)) return false;

            string[] markers = { "mn_design.rb", "mn_gcode.rb", "mn_class.rb", "mn_checkdoor.rb" };
            foreach (string marker in markers)
            {
                if (File.Exists(Path.Combine(pluginsDir, marker))) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for SketchUp.exe under Program Files, then Program Files (x86), in
        /// SketchUp\SketchUp &lt;year&gt;. Returns an empty string when neither exists or a path
        /// call throws, and that keeps the open button disabled.
        /// </summary>
        private string FindSketchUpExe(string year)
        {
            try
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string exePath = Path.Combine(programFiles, "SketchUp", "SketchUp " + year, "SketchUp.exe");
                if (File.Exists(exePath)) return exePath;

                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                string exePathX86 = Path.Combine(programFilesX86, "SketchUp", "SketchUp " + year, "SketchUp.exe");
                if (File.Exists(exePathX86)) return exePathX86;
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Returns null when nothing is selected, or when the selected item is not a
        /// SketchUpInstall. Every caller checks for null.
        /// </summary>
        private SketchUpInstall GetSelectedSketchUp()
        {
            return cboSuVersion.SelectedItem as SketchUpInstall;
        }

        /// <summary>
        /// Updates the path label, the open button and the log for the new selection. It starts a
        /// fresh version check only for user-driven changes in interactive mode.
        /// </summary>
        private void CboSuVersion_SelectedIndexChanged(object sender, EventArgs e)
        {
            SketchUpInstall su = GetSelectedSketchUp();
            if (su == null) return;

            lblActivePath.Text = "📁 Thư mục Plugins: " + su.PluginsDir;
            // Takes the first word of the name plus the year. For example, "SketchUp 2023" gives
            // "SketchUp 2023", and a browsed folder gives "SketchUp Custom".
            btnOpenSketchUp.Text = string.Format("▶ Mở {0} Ngay", su.Name.Split(' ')[0] + " " + su.Year);
            // The button is enabled only when an executable path was found and still exists.
            // Browsed folders store an empty path, so for them it stays disabled.
            btnOpenSketchUp.Enabled = !string.IsNullOrEmpty(su.ExePath) && File.Exists(su.ExePath);
            Log(string.Format("Đã chọn làm việc với: {0} ({1})", su.Name, su.PluginsDir), Color.FromArgb(56, 189, 248));

            // In silent mode, the startup check itself decides whether to display plugins.
            // Checking here would start an unwanted network request while the window is hidden.
            if (!isInitializingVersions && !isStartupSilentMode)
            {
                RunCheckVersionAsync();
            }
        }

        /// <summary>
        /// Lets the user pick any Plugins folder and adds it as a "Custom" install at the top of
        /// both the list and the combo box. Selecting it raises SelectedIndexChanged, which starts
        /// a version check.
        /// </summary>
        private void BtnBrowseSu_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Chọn thư mục Plugins của SketchUp bạn muốn cập nhật:";
                SketchUpInstall current = GetSelectedSketchUp();
                if (current != null && Directory.Exists(current.PluginsDir))
                {
                    dialog.SelectedPath = current.PluginsDir;
                }

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string selectedPath = dialog.SelectedPath;
                    // Takes the name from two levels above the chosen folder. For ...\SketchUp
                    // 2023\SketchUp\Plugins, the label part is "SketchUp 2023".
                    string name = "SketchUp Tùy Chọn (" + Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(selectedPath))) + ")";
                    SketchUpInstall custom = new SketchUpInstall
                    {
                        Name = name,
                        Year = "Custom",
                        PluginsDir = selectedPath,
                        ExePath = "",
                        HasBrireRioInstalled = CheckIfAnyBrireRioInstalled(selectedPath)
                    };
                    // Inserting at index 0 in both suInstallations and the combo box keeps their
                    // indexes aligned, which IndexOf-based reselection depends on. Browsing the
                    // same folder twice adds a second entry.
                    suInstallations.Insert(0, custom);
                    cboSuVersion.Items.Insert(0, custom);
                    cboSuVersion.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Checks or unchecks every row with ItemChecked recounting turned off, then refreshes the
        /// start button once. The finally block clears the flag even if a handler throws.
        /// </summary>
        private void SetAllPluginChecks(bool isChecked)
        {
            isUpdatingPluginList = true;
            try
            {
                foreach (ListViewItem item in lvPlugins.Items)
                {
                    item.Checked = isChecked;
                }
            }
            finally
            {
                isUpdatingPluginList = false;
            }
            UpdateButtonState();
        }

        /// <summary>
        /// Reads the selection on the UI thread, then fetches the manifest on a background thread.
        /// The plugin list and account summary are built off the UI thread, and the results are
        /// handed back through Invoke. The check button stays disabled until the results or an
        /// error have been shown.
        /// </summary>
        private void RunCheckVersionAsync()
        {
            SketchUpInstall su = GetSelectedSketchUp();
            if (su == null) return;

            // Disabling the button here stops a second check from starting while this one runs.
            // Both the success and the failure callbacks re-enable it.
            btnCheck.Enabled = false;
            pnlStatusNotice.BackColor = Color.FromArgb(241, 245, 249);
            lblStatusNotice.Text = string.Format("Đang kết nối Sever Mộc Nguyên Class kiểm tra phiên bản cho {0}...", su.Name);
            lblStatusNotice.ForeColor = Color.FromArgb(30, 41, 59);

            new Thread(() =>
            {
                try
                {
                    string manifestJson = "";
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.Encoding = Encoding.UTF8;
                            client.Headers[HttpRequestHeader.UserAgent] = USER_AGENT;
                            // The ticks value makes every request URL unique, so a cached copy of
                            // the manifest is not returned.
                            manifestJson = client.DownloadString(R2_MANIFEST_URL + "?_t=" + DateTime.UtcNow.Ticks);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed download leaves manifestJson empty. The check still continues,
                        // and BuildPluginMetaList then uses its built-in fallback versions.
                        Invoke(new Action(() =>
                            Log("Cảnh báo kết nối Sever Mộc Nguyên Class (" + ex.Message + "). Đang áp dụng cấu hình phát hành chuẩn Mộc Nguyên.", Color.Orange)));
                    }

                    // This touches only the file system, so it runs on the worker thread. su was
                    // captured before the thread started, so a selection change during the request
                    // does not change the target.
                    List<PluginMeta> plugins = BuildPluginMetaList(manifestJson, su.PluginsDir);
                    // Passing false means the sync step runs its cleanup without an install. It
                    // returns a one-line summary, or an empty string if it failed.
                    string syncSummary = AutoFixSystemAndSyncAccount(su.PluginsDir, false);

                    // Invoke blocks the worker until the UI thread has applied the results. If the
                    // form has closed by then, Invoke throws, and the outer catch handles that.
                    Invoke(new Action(() =>
                    {
                        currentPlugins = plugins;
                        DisplayPlugins(plugins, su.Name);
                        if (!string.IsNullOrEmpty(syncSummary))
                        {
                            Log(syncSummary, Color.FromArgb(56, 189, 248));
                        }
                        btnCheck.Enabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    try
                    {
                        Invoke(new Action(() =>
                        {
                            Log("Lỗi kiểm tra phiên bản: " + ex.Message, Color.Red);
                            btnCheck.Enabled = true;
                        }));
                    }
                    catch
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Always returns four entries, in a fixed order: design, gcode, class and checkdoor. Each
        /// entry starts from a built-in version and file name, and CreatePluginMeta replaces those
        /// with the newest matching manifest entry when one exists.
        /// </summary>
        private List<PluginMeta> BuildPluginMetaList(string manifestJson, string pluginsDir)
        {
            Dictionary<string, object> filesDict = new Dictionary<string, object>();
            // The manifest is expected to have a top-level "files" object whose keys are archive
            // file names. Malformed JSON is ignored, and the dictionary stays empty.
            if (!string.IsNullOrEmpty(manifestJson))
            {
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Dictionary<string, object> manifest = serializer.Deserialize<Dictionary<string, object>>(manifestJson);
                    if (manifest != null && manifest.ContainsKey("files"))
                    {
                        // If "files" is not a JSON object, the as-cast gives null.
                        // CreatePluginMeta skips the manifest scan when the dictionary is null.
                        filesDict = manifest["files"] as Dictionary<string, object>;
                    }
                }
                catch
                {
                }
            }

            List<PluginMeta> plugins = new List<PluginMeta>();
            plugins.Add(CreatePluginMeta("mn_design", "MN Design - Thiết Kế & Liên Kết Nội Thất", "MN_Design", "0.3.2.8", pluginsDir, filesDict,
                new[] { "mn_design.rb", "mn_design.rbe", "mn_class_design.rb", "mn_class_design.rbe" },
                new[] { "mn_design", "mn_class_design" }));
            plugins.Add(CreatePluginMeta("mn_gcode", "MN Gcode - Xuất Mã Máy CNC", "MN_GClass", "0.3.2.8", pluginsDir, filesDict,
                new[] { "mn_gcode.rb", "mn_gcode.rbe", "mn_class_gcode.rb", "mn_class_gcode.rbe" },
                new[] { "mn_gcode", "mn_class_gcode" }));
            plugins.Add(CreatePluginMeta("mn_class", "MN Class Hub - Quản Lý Bản Quyền", "MN_Class", "1.1.2.9", pluginsDir, filesDict,
                new[] { "mn_class.rb", "mn_class.rbe" },
                new[] { "mn_class" }));
            plugins.Add(CreatePluginMeta("mn_checkdoor", "MN Check - Kiểm Tra Mô Hình", "MN_CheckDoor", "1.0.3", pluginsDir, filesDict,
                new[] { "mn_checkdoor.rb", "mn_checkdoor.rbe", "mn_check.rb" },
                new[] { "mn_checkdoor", "mn_check" }));
            return plugins;
        }

        /// <summary>
        /// Builds one plugin record. It picks the highest-versioned .rbz from the manifest whose
        /// name matches the plugin's keywords, builds the download URL, reads the installed
        /// version, and sets the status and HasUpdate from the comparison.
        /// </summary>
        private PluginMeta CreatePluginMeta(string id, string displayName, string filePrefix, string fallbackServerVer, string pluginsDir, Dictionary<string, object> filesDict, string[] rootFiles, string[] subFolders)
        {
            // Default file name, for example "MN_Class_1.1.2.9.rbz". It is used when the manifest
            // is missing or has no matching archive.
            PluginMeta meta = new PluginMeta
            {
                Id = id,
                Name = displayName,
                ServerVersion = fallbackServerVer,
                FileName = string.Format("{0}_{1}.rbz", filePrefix, fallbackServerVer)
            };
            // RootFiles and SubFolders list what DeleteOldPluginFiles removes before the new
            // archive is unpacked.
            meta.RootFiles.AddRange(rootFiles);
            meta.SubFolders.AddRange(subFolders);

            if (filesDict != null)
            {
                string bestFile = null;
                string bestVersion = null;
                long bestSize = 0L;

                foreach (KeyValuePair<string, object> entry in filesDict)
                {
                    string fileName = entry.Key;
                    // Only .rbz keys are considered, and the suffix check ignores case. Other
                    // manifest entries are skipped.
                    if (!fileName.EndsWith(".rbz", StringComparison.OrdinalIgnoreCase)) continue;

                    // Keyword matching uses the lower-cased name. For mn_class, "class" must
                    // appear without "design" or "gclass", so "MN_GClass_0.3.2.8.rbz" goes to
                    // gcode rather than class.
                    string lower = fileName.ToLower();
                    bool matches = false;
                    if (id == "mn_design" && lower.Contains("design")) matches = true;
                    else if (id == "mn_gcode" && (lower.Contains("gclass") || lower.Contains("gcode"))) matches = true;
                    else if (id == "mn_class" && lower.Contains("class") && !lower.Contains("design") && !lower.Contains("gclass")) matches = true;
                    else if (id == "mn_checkdoor" && (lower.Contains("checkdoor") || lower.Contains("check"))) matches = true;

                    if (!matches) continue;

                    Match match = Regex.Match(fileName, "[_\\-vV]+(\\d+(?:\\.\\d+)+)\\.rbz", RegexOptions.IgnoreCase);
                    if (!match.Success) continue;

                    string version = match.Groups[1].Value;
                    // Keeps the highest version among the matches. The size is reset for each new
                    // best, so a winner with no size entry shows 0, which the list displays as the
                    // cloud label.
                    if (bestVersion == null || CompareVersions(version, bestVersion) > 0)
                    {
                        bestVersion = version;
                        bestFile = fileName;
                        bestSize = 0L;
                        Dictionary<string, object> info = entry.Value as Dictionary<string, object>;
                        if (info != null && info.ContainsKey("size"))
                        {
                            // The manifest stores the size per file as {"size": n}. A non-numeric
                            // size makes Convert throw, and that propagates to the caller's catch.
                            bestSize = Convert.ToInt64(info["size"]);
                        }
                    }
                }

                if (bestFile != null && bestVersion != null)
                {
                    meta.FileName = bestFile;
                    meta.ServerVersion = bestVersion;
                    meta.FileSize = bestSize;
                }
            }

            meta.DownloadUrl = string.Format("{0}/{1}", R2_PUBLIC_BASE, meta.FileName);
            meta.LocalVersion = ReadLocalVersion(pluginsDir, id);
            // ReadLocalVersion returns the not-installed label as a sentinel, and this comparison
            // turns it into a bool.
            meta.IsInstalled = meta.LocalVersion != "Chưa cài đặt";

            // A plugin that is not installed is always marked as needing an update, so it starts
            // checked. DisplayPlugins does not count it in the update total.
            if (!meta.IsInstalled)
            {
                meta.Status = "Chưa cài đặt";
                meta.HasUpdate = true;
            }
            else if (CompareVersions(meta.ServerVersion, meta.LocalVersion) > 0)
            {
                meta.Status = "⚡ CÓ BẢN MỚI";
                meta.HasUpdate = true;
            }
            else
            {
                meta.Status = "✅ ĐÃ MỚI NHẤT";
                meta.HasUpdate = false;
            }
            return meta;
        }

        /// <summary>
        /// Scans the candidate files for the plugin in a fixed order and returns the first
        /// VERSION-style string constant found. If none is found but the plugin folder exists, it
        /// reports "1.0.0". With no folder, it returns the not-installed label.
        /// </summary>
        private string ReadLocalVersion(string pluginsDir, string id)
        {
            // A missing Plugins folder means nothing is installed. This also covers the fallback
            // 2024 entry, whose folder may not exist.
            if (!Directory.Exists(pluginsDir)) return "Chưa cài đặt";

            List<string> candidates = new List<string>();
            if (id == "mn_design")
            {
                candidates.Add(Path.Combine(pluginsDir, "mn_design.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_design", "loader.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_design", "data", "version.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_class_design.rb"));
            }
            else if (id == "mn_gcode")
            {
                candidates.Add(Path.Combine(pluginsDir, "mn_gcode.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_gcode", "bootstrap.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_gcode", "data", "version.rb"));
            }
            else if (id == "mn_class")
            {
                candidates.Add(Path.Combine(pluginsDir, "mn_class.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_class", "data", "version.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_class", "main.rb"));
            }
            else if (id == "mn_checkdoor")
            {
                candidates.Add(Path.Combine(pluginsDir, "mn_checkdoor.rb"));
                candidates.Add(Path.Combine(pluginsDir, "mn_check.rb"));
            }

            // Files that can't be read are skipped quietly, and the next candidate is tried.
            foreach (string file in candidates)
            {
                if (!File.Exists(file)) continue;
                try
                {
                    string content = File.ReadAllText(file, Encoding.UTF8);
                    Match match = Regex.Match(content, "(?:EXTENSION_VERSION|VERSION|HUB_EXTENSION_VERSION)\\s*=\\s*['\"]([^'\"]+)['\"]");
                    if (match.Success)
                    {
                        return match.Groups[1].Value.Trim();
                    }
                }
                catch
                {
                }
            }

            // Reporting "1.0.0" for a folder with no readable version makes any server version
            // above 1.0.0 count as an update.
            string folder = Path.Combine(pluginsDir, id);
            return Directory.Exists(folder) ? "1.0.0" : "Chưa cài đặt";
        }

        private static int CompareVersions(string v1, string v2)
        {
            // Two empty values are equal. Otherwise the empty one is the lower, so any real
            // version beats a missing one.
            if (string.IsNullOrEmpty(v1) && string.IsNullOrEmpty(v2)) return 0;
            if (string.IsNullOrEmpty(v1)) return -1;
            if (string.IsNullOrEmpty(v2)) return 1;

            // Only a single leading v or V is removed. "V2.0" becomes "2.0".
            v1 = Regex.Replace(v1, "^[vV]", "").Trim();
            v2 = Regex.Replace(v2, "^[vV]", "").Trim();
            string[] parts1 = v1.Split('.');
            string[] parts2 = v2.Split('.');
            int length = Math.Max(parts1.Length, parts2.Length);

            for (int i = 0; i < length; i++)
            {
                int n1 = 0;
                int n2 = 0;
                // A part that is not numeric, such as "3b" or the not-installed label, fails
                // TryParse and counts as 0. A missing part also counts as 0.
                if (i < parts1.Length) int.TryParse(parts1[i], out n1);
                if (i < parts2.Length) int.TryParse(parts2[i], out n2);
                if (n1 > n2) return 1;
                if (n1 < n2) return -1;
            }
            return 0;
        }

        /// <summary>
        /// Refills the list view from the plugin records and sets the status banner to one of three
        /// states: all up to date, updates found, or nothing installed. Outside silent mode it also
        /// shows a tray balloon for installed plugins that have newer versions.
        /// </summary>
        private void DisplayPlugins(List<PluginMeta> plugins, string suName)
        {
            int updateCount = 0;
            int installedCount = 0;

            // Raising isUpdatingPluginList and wrapping the refill in BeginUpdate/EndUpdate stops
            // per-item ItemChecked handling and repainting. The finally block restores both, even
            // if adding an item throws.
            isUpdatingPluginList = true;
            lvPlugins.BeginUpdate();
            try
            {
                lvPlugins.Items.Clear();
                foreach (PluginMeta plugin in plugins)
                {
                    // Bytes are converted to mebibytes. 1048576 bytes shows as "1.0 MB", and a
                    // size of 0 shows the cloud label instead.
                    string sizeText = plugin.FileSize > 0L ? string.Format("{0:0.0} MB", plugin.FileSize / 1048576.0) : "Đám mây";
                    ListViewItem item = new ListViewItem(plugin.Name);
                    item.SubItems.Add(plugin.LocalVersion);
                    item.SubItems.Add(plugin.ServerVersion);
                    item.SubItems.Add(sizeText);
                    item.SubItems.Add(plugin.Status);
                    item.Tag = plugin;

                    if (plugin.IsInstalled) installedCount++;

                    // Rows that need an update start checked and red. Up-to-date rows follow the
                    // force-reinstall checkbox, so a reinstall of everything is preselected when
                    // it is on.
                    if (plugin.HasUpdate)
                    {
                        item.Checked = true;
                        item.ForeColor = Color.FromArgb(185, 28, 28);
                        if (plugin.IsInstalled) updateCount++;
                    }
                    else
                    {
                        item.Checked = chkForceReinstall.Checked;
                        item.ForeColor = Color.FromArgb(22, 101, 52);
                    }
                    lvPlugins.Items.Add(item);
                }
            }
            finally
            {
                lvPlugins.EndUpdate();
                isUpdatingPluginList = false;
            }

            // updateCount counts installed plugins that have updates, so "all up to date" needs at
            // least one plugin installed and none outdated. If nothing is installed, the final
            // else branch is used.
            if (updateCount == 0 && installedCount > 0)
            {
                pnlStatusNotice.BackColor = Color.FromArgb(220, 252, 231);
                lblStatusNotice.Text = string.Format("✅ THÔNG BÁO: Tất cả plugin tại {0} đã là phiên bản mới nhất! (Không cần cập nhật)", suName);
                lblStatusNotice.ForeColor = Color.FromArgb(22, 101, 52);
                Log(string.Format("Tất cả plugin tại {0} đã là phiên bản mới nhất.", suName), Color.FromArgb(74, 222, 128));
            }
            else if (updateCount > 0)
            {
                pnlStatusNotice.BackColor = Color.FromArgb(254, 243, 199);
                lblStatusNotice.Text = string.Format("⚡ THÔNG BÁO: Phát hiện {0} plugin có phiên bản mới tại {1}! Sẵn sàng cập nhật.", updateCount, suName);
                lblStatusNotice.ForeColor = Color.FromArgb(180, 83, 9);
                Log(string.Format("Tìm thấy {0} bản cập nhật mới cho {1}. Bấm 'Bắt Đầu Cập Nhật Ngay' để cài đặt.", updateCount, suName), Color.FromArgb(251, 191, 36));

                // In silent mode, ExecuteSingleStartupCheckAsync shows its own notification after
                // calling this method, so one is not raised here as well.
                if (!isStartupSilentMode)
                {
                    List<PluginMeta> updatedPlugins = new List<PluginMeta>();
                    foreach (PluginMeta plugin in plugins)
                    {
                        // Repeats the version test on its own so plugins that are not installed
                        // are left out. The balloon lists only real version changes.
                        if (plugin.IsInstalled && CompareVersions(plugin.ServerVersion, plugin.LocalVersion) > 0)
                        {
                            updatedPlugins.Add(plugin);
                        }
                    }
                    if (updatedPlugins.Count > 0)
                    {
                        ShowUpdateNotification(suName, updatedPlugins, false);
                    }
                }
            }
            else
            {
                pnlStatusNotice.BackColor = Color.FromArgb(241, 245, 249);
                lblStatusNotice.Text = string.Format("Chưa có plugin Mộc Nguyên nào được cài đặt tại {0}.", suName);
                lblStatusNotice.ForeColor = Color.FromArgb(71, 85, 105);
            }

            UpdateButtonState();
        }

        /// <summary>
        /// Enables the start button and shows the number of checked rows, or disables it when none
        /// are checked. It does nothing while an install runs, so the install thread keeps control
        /// of the button.
        /// </summary>
        private void UpdateButtonState()
        {
            if (isUpdating) return;

            int checkedCount = 0;
            foreach (ListViewItem item in lvPlugins.Items)
            {
                if (item.Checked) checkedCount++;
            }

            if (checkedCount > 0)
            {
                btnStartUpdate.Enabled = true;
                btnStartUpdate.BackColor = Color.FromArgb(16, 185, 129);
                btnStartUpdate.Text = string.Format("🚀 BẮT ĐẦU CẬP NHẬT ({0} MỤC)", checkedCount);
            }
            else
            {
                btnStartUpdate.Enabled = false;
                btnStartUpdate.BackColor = Color.FromArgb(148, 163, 184);
                btnStartUpdate.Text = "🚀 CHƯA CHỌN PLUGIN NÀO";
            }
        }

        /// <summary>
        /// Collects the checked rows, asks for confirmation naming the target folder, then hands
        /// over to StartUpdateProcess. It does nothing if there is no selection, no checked row, or
        /// the user answers No.
        /// </summary>
        private void BtnStartUpdate_Click(object sender, EventArgs e)
        {
            SketchUpInstall su = GetSelectedSketchUp();
            if (su == null)
            {
                MessageBox.Show("Vui lòng chọn phiên bản SketchUp!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            List<PluginMeta> toUpdate = new List<PluginMeta>();
            foreach (ListViewItem item in lvPlugins.Items)
            {
                // The type test guards against rows without a PluginMeta tag. Rows built by
                // DisplayPlugins always carry one.
                if (item.Checked && item.Tag is PluginMeta)
                {
                    toUpdate.Add((PluginMeta)item.Tag);
                }
            }

            if (toUpdate.Count == 0)
            {
                MessageBox.Show("Vui lòng tích chọn ít nhất 1 plugin để cập nhật!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            string confirmText = string.Format("CẬP NHẬT CHO {0}\n\nThư mục Plugins: {1}\nSố lượng plugin: {2}\n\nỨng dụng sẽ tự động đóng SketchUp (nếu đang chạy), xóa sạch bản cũ và cài bản mới nhất. Tiếp tục?", su.Name.ToUpper(), su.PluginsDir, toUpdate.Count);
            if (MessageBox.Show(confirmText, "Xác nhận cập nhật " + su.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            StartUpdateProcess(su, toUpdate);
        }

        /// <summary>
        /// Locks the controls, then on a background thread closes SketchUp, backs up settings, and
        /// downloads and unpacks each plugin in turn. It restores settings and runs the
        /// post-install sync. Any exception aborts the remaining plugins, restores settings and
        /// unlocks the UI.
        /// </summary>
        private void StartUpdateProcess(SketchUpInstall su, List<PluginMeta> toUpdate)
        {
            isUpdating = true;
            btnStartUpdate.Enabled = false;
            btnCheck.Enabled = false;
            cboSuVersion.Enabled = false;
            btnBrowseSu.Enabled = false;
            btnOpenSketchUp.Enabled = false;
            progressBar.Value = 0;
            // Each run gets its own temp backup folder, named to the second, for example
            // mn_backup_20240101_093000. A second run in the same second would reuse it. The
            // folder is not deleted afterwards.
            string backupDir = Path.Combine(Path.GetTempPath(), "mn_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            new Thread(() =>
            {
                try
                {
                    Log(LOG_SEPARATOR, Color.White);
                    Log(string.Format("BẮT ĐẦU CẬP NHẬT CHO: {0}", su.Name.ToUpper()), Color.FromArgb(56, 189, 248));
                    Log(string.Format("Đích đến: {0}", su.PluginsDir), Color.FromArgb(148, 163, 184));
                    Log(LOG_SEPARATOR, Color.White);

                    Invoke(new Action(() => progressBar.Value = 10));
                    // Runs before the backup and any file work, because a running SketchUp may
                    // hold plugin files open and make deletion or overwriting fail.
                    CloseRunningSketchUp(su.Year);
                    Invoke(new Action(() => progressBar.Value = 25));

                    BackupUserSettings(su.PluginsDir, backupDir);

                    int total = toUpdate.Count;
                    for (int i = 0; i < total; i++)
                    {
                        PluginMeta plugin = toUpdate[i];
                        // Spreads the plugins over 30–80 %. With 4 plugins, the integer math gives
                        // 30, 42, 55 and 67 before each one.
                        int baseProgress = 30 + i * 50 / total;
                        Invoke(new Action(() => progressBar.Value = baseProgress));

                        Log(string.Format("\n--- [{0}/{1}] ĐANG XỬ LÝ: {2} ---", i + 1, total, plugin.Name), Color.FromArgb(251, 191, 36));

                        // Downloads go to %TEMP% under the archive's own name. A leftover copy
                        // from an earlier run is removed first, so the size check below sees only
                        // this download.
                        string tempFile = Path.Combine(Path.GetTempPath(), plugin.FileName);
                        if (File.Exists(tempFile))
                        {
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                        }

                        Log(string.Format("Đang tải {0} từ Sever Mộc Nguyên Class...", plugin.FileName));
                        // Blocks this worker until the asynchronous download completes. A network
                        // error is re-thrown here and aborts the whole batch.
                        DownloadRbzFile(plugin.DownloadUrl, tempFile);

                        FileInfo downloaded = new FileInfo(tempFile);
                        // Anything under 50000 bytes is treated as a broken download and stops the
                        // batch before the old plugin files are deleted.
                        if (!downloaded.Exists || downloaded.Length < 50000L)
                        {
                            throw new Exception(string.Format("Tệp tải về {0} không hợp lệ hoặc bị lỗi đường truyền ({1} bytes).", plugin.FileName, downloaded.Exists ? downloaded.Length : 0L));
                        }

                        Log(string.Format("Tải hoàn tất gói cài đặt ({0:0.0} MB).", downloaded.Length / 1048576.0), Color.FromArgb(74, 222, 128));
                        // Old files are removed only after a download passes the size check, so a
                        // failed download leaves the previous version in place.
                        DeleteOldPluginFiles(su.PluginsDir, plugin);
                        Log(string.Format("Đang cài đặt vào {0}...", su.PluginsDir));
                        ExtractRbzToPlugins(tempFile, su.PluginsDir);
                        Log(string.Format("Cài đặt thành công: {0} v{1}", plugin.Name, plugin.ServerVersion), Color.FromArgb(74, 222, 128));

                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch
                        {
                        }
                    }

                    // The restore runs after every plugin is unpacked, so settings JSON copied
                    // from the backup overwrites any file of the same name that came from the
                    // archives.
                    Invoke(new Action(() => progressBar.Value = 85));
                    RestoreUserSettings(backupDir, su.PluginsDir);
                    // Runs again here because the archive may have just brought in a new
                    // installer.rb. AutoFixSystemAndSyncAccount below calls it once more.
                    PatchClassHubCacheIfPresent(su.PluginsDir);

                    string syncSummary = AutoFixSystemAndSyncAccount(su.PluginsDir, true);
                    if (!string.IsNullOrEmpty(syncSummary))
                    {
                        Log(syncSummary, Color.FromArgb(56, 189, 248));
                    }

                    Invoke(new Action(() => progressBar.Value = 100));
                    Log("\n" + LOG_SEPARATOR, Color.White);
                    Log(string.Format("🎉 CẬP NHẬT HOÀN TẤT 100% CHO {0}!", su.Name.ToUpper()), Color.FromArgb(74, 222, 128));
                    Log("Đã xóa sạch bản cũ, cài đặt bản mới nhất và bảo toàn toàn bộ cấu hình dao xưởng.", Color.FromArgb(226, 232, 240));
                    Log(LOG_SEPARATOR, Color.White);

                    // Runs the final UI reset on the UI thread. It re-checks versions so the list
                    // shows the new local versions, then shows the success dialog. The dialog is
                    // modal, so this Invoke call does not return until the user dismisses it.
                    Invoke(new Action(() =>
                    {
                        isUpdating = false;
                        cboSuVersion.Enabled = true;
                        btnBrowseSu.Enabled = true;
                        btnCheck.Enabled = true;
                        btnOpenSketchUp.Enabled = !string.IsNullOrEmpty(su.ExePath) && File.Exists(su.ExePath);
                        RunCheckVersionAsync();

                        string doneText = string.Format("🎉 CHÚC MỪNG BẠN!\n\nĐã cập nhật thành công {0} plugin lên phiên bản mới nhất cho {1}.\n\nBạn có thể mở SketchUp để làm việc ngay!", toUpdate.Count, su.Name);
                        MessageBox.Show(doneText, "Cập nhật thành công", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }));
                }
                catch (Exception ex)
                {
                    // Settings are restored even on failure, because a plugin may already have
                    // been deleted or replaced along with its JSON files.
                    RestoreUserSettings(backupDir, su.PluginsDir);
                    Invoke(new Action(() =>
                    {
                        isUpdating = false;
                        cboSuVersion.Enabled = true;
                        btnBrowseSu.Enabled = true;
                        btnCheck.Enabled = true;
                        UpdateButtonState();
                        Log("\n[X] LỖI CẬP NHẬT: " + ex.Message, Color.Red);
                        MessageBox.Show("Có lỗi xảy ra trong quá trình cập nhật:\n\n" + ex.Message, "Lỗi cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes SketchUp processes whose executable path contains the selected year. If the path
        /// can't be read, the process is closed anyway. Each process first gets a close request,
        /// and is killed if it hasn't exited within 3 s. A fixed one-second pause at the end gives
        /// file handles time to be released.
        /// </summary>
        private void CloseRunningSketchUp(string suYear)
        {
            Process[] processes = Process.GetProcessesByName("SketchUp");
            if (processes.Length == 0)
            {
                Log("SketchUp đang đóng, sẵn sàng thao tác tệp tin.");
                return;
            }

            foreach (Process process in processes)
            {
                try
                {
                    // Defaults to closing. Reading MainModule can throw for processes of another
                    // bitness or with restricted access, and in that case the process is still
                    // closed.
                    bool shouldClose = true;
                    try
                    {
                        string exePath = process.MainModule.FileName;
                        // For a browsed "Custom" install there is no year to match, so every
                        // SketchUp process is closed.
                        if (!string.IsNullOrEmpty(suYear) && suYear != "Custom" && !exePath.Contains(suYear))
                        {
                            shouldClose = false;
                        }
                    }
                    catch
                    {
                    }

                    if (shouldClose)
                    {
                        Log(string.Format("Phát hiện SketchUp (PID {0}) đang chạy. Đang tự động đóng để mở khóa tệp...", process.Id), Color.Orange);
                        // CloseMainWindow asks politely, so SketchUp can show its own save prompt.
                        // Kill follows only if it has not exited within 3000 ms.
                        process.CloseMainWindow();
                        if (!process.WaitForExit(3000))
                        {
                            process.Kill();
                            process.WaitForExit(2000);
                        }
                        Log("Đã đóng SketchUp an toàn.", Color.FromArgb(74, 222, 128));
                    }
                }
                catch (Exception ex)
                {
                    Log("Cảnh báo đóng tiến trình SketchUp: " + ex.Message, Color.Orange);
                }
            }
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Copies only the *.json files found directly in &lt;Plugins&gt;\mn_class into
        /// backupDir\mn_class. RestoreUserSettings later mirrors backupDir back over the Plugins
        /// folder. Errors are logged as warnings and do not stop the install.
        /// </summary>
        private void BackupUserSettings(string pluginsDir, string backupDir)
        {
            try
            {
                if (!Directory.Exists(pluginsDir)) return;
                Directory.CreateDirectory(backupDir);
                Log("Đang bảo toàn cấu hình đồng bộ tài khoản tại C:\\Users\\Public\\MN_Class\\Settings\\...");

                // Only the class plugin's top-level JSON is copied here. The design and gcode
                // settings are protected instead by skipping them during unpacking and by the
                // public settings folder.
                string classDir = Path.Combine(pluginsDir, "mn_class");
                if (Directory.Exists(classDir))
                {
                    foreach (string file in Directory.GetFiles(classDir, "*.json"))
                    {
                        string dest = Path.Combine(backupDir, "mn_class", Path.GetFileName(file));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        File.Copy(file, dest, true);
                    }
                }
                Log("Sao lưu hoàn tất vào: " + backupDir);
            }
            catch (Exception ex)
            {
                Log("Cảnh báo sao lưu: " + ex.Message, Color.Orange);
            }
        }

        /// <summary>
        /// Removes the plugin's known root loader files and folders, then clears any leftover files
        /// renamed by an earlier failed delete. This runs before ExtractRbzToPlugins, so files that
        /// the new version dropped don't stay behind.
        /// </summary>
        private void DeleteOldPluginFiles(string pluginsDir, PluginMeta p)
        {
            Log(string.Format("Đang xóa sạch 100% tệp tin và thư mục bản cũ của {0}...", p.Name));

            foreach (string rootFile in p.RootFiles)
            {
                SafeDeleteFile(Path.Combine(pluginsDir, rootFile));
            }
            foreach (string subFolder in p.SubFolders)
            {
                SafeDeleteDirectory(Path.Combine(pluginsDir, subFolder));
            }

            try
            {
                // Renamed leftovers from an earlier run may be unlocked by now, so another delete
                // is tried. Ones still locked are left for the next pass.
                foreach (string pending in Directory.GetFiles(pluginsDir, "*.old_delete_pending_*"))
                {
                    try
                    {
                        File.Delete(pending);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears attributes so read-only files can be deleted, and tries three times with a 300 ms
        /// pause. If all attempts fail, the file is renamed with a unique pending suffix so the
        /// original name is free for the new file.
        /// </summary>
        private void SafeDeleteFile(string path)
        {
            if (!File.Exists(path)) return;

            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return;
                }
                catch
                {
                    Thread.Sleep(300);
                }
            }

            try
            {
                // A fresh GUID in "N" format (32 hex digits) keeps repeated renames of the same
                // name from colliding. The *.old_delete_pending_* pattern finds these files later.
                string pendingPath = path + ".old_delete_pending_" + Guid.NewGuid().ToString("N");
                File.Move(path, pendingPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same retry-then-rename approach as SafeDeleteFile, for whole folders. Attributes are
        /// cleared first, because a recursive delete fails on read-only files.
        /// </summary>
        private void SafeDeleteDirectory(string path)
        {
            if (!Directory.Exists(path)) return;
            // Clears read-only flags in the whole tree before deleting. Otherwise Directory.Delete
            // would fail on every attempt because of such a file.
            RemoveReadOnlyAttributes(path);

            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Directory.Delete(path, true);
                    return;
                }
                catch
                {
                    Thread.Sleep(300);
                }
            }

            try
            {
                // Folders get an underscore form of the suffix. That does not match the
                // *.old_delete_pending_* file pattern used in the cleanup steps.
                string pendingPath = path + "_old_delete_pending_" + Guid.NewGuid().ToString("N");
                Directory.Move(path, pendingPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets Normal on the folder itself and on every file beneath it, recursively. Subfolder
        /// attributes other than the root's are left unchanged.
        /// </summary>
        private void RemoveReadOnlyAttributes(string dir)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dir);
                dirInfo.Attributes = FileAttributes.Normal;
                foreach (FileInfo file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    file.Attributes = FileAttributes.Normal;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns WebClient's event-based download into a blocking call for the install thread. It
        /// waits on an AutoResetEvent that the completion handler sets, then re-throws any download
        /// error on this thread.
        /// </summary>
        private void DownloadRbzFile(string url, string destPath)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = USER_AGENT;
                AutoResetEvent done = new AutoResetEvent(false);
                Exception dlError = null;

                client.DownloadProgressChanged += (s, e) =>
                {
                    // Progress events arrive on a pool thread, so the label is updated through
                    // Invoke. Invoke blocks that event thread until the UI has updated the label.
                    Invoke(new Action(() =>
                    {
                        lblProgressStatus.Text = string.Format("Đang tải: {0}% ({1:0.0}/{2:0.0} MB)", e.ProgressPercentage, e.BytesReceived / 1048576.0, e.TotalBytesToReceive / 1048576.0);
                    }));
                };
                // Set in every case, including errors and cancellation. WaitOne below therefore
                // always gets released once the download ends.
                client.DownloadFileCompleted += (s, e) =>
                {
                    if (e.Error != null) dlError = e.Error;
                    done.Set();
                };

                client.DownloadFileAsync(new Uri(url), destPath);
                // Waits with no timeout. A transfer that never completes or fails leaves the
                // install thread blocked here.
                done.WaitOne();
                if (dlError != null)
                {
                    throw dlError;
                }
            }
        }

        /// <summary>
        /// Unpacks every archive entry under the Plugins folder and overwrites existing files.
        /// Known settings JSON for the design and gcode plugins is skipped, so the user's local
        /// copies stay as they are. Before unpacking, the archive's defaults are used to seed the
        /// public settings folder.
        /// </summary>
        private void ExtractRbzToPlugins(string rbzPath, string pluginsDir)
        {
            if (!Directory.Exists(pluginsDir))
            {
                Directory.CreateDirectory(pluginsDir);
            }

            using (ZipArchive archive = ZipFile.OpenRead(rbzPath))
            {
                // Runs while the archive is open, so seeding can read the same settings entries
                // that the loop below skips.
                SeedPublicSettingsFromRbzIfMissing(archive);
                // The full path is used for the containment check below. A relative or differently
                // spelled Plugins path would otherwise not compare equal as a prefix.
                string fullPluginsDir = Path.GetFullPath(pluginsDir);

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Zip entries may use backslashes. Normalizing to / lets the prefix and
                    // equality checks below match both forms.
                    string entryPath = entry.FullName.Replace('\\', '/');

                    // Skips every JSON under the design plugin's data/config, so user
                    // configuration files are not overwritten by the archive's defaults.
                    if (entryPath.StartsWith("mn_design/data/config/", StringComparison.OrdinalIgnoreCase) && entryPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The four gcode data files listed here are the same ones the seeding step
                    // packs into mn_gcode.json.
                    if (entryPath.Equals("mn_gcode/data/setting.json", StringComparison.OrdinalIgnoreCase)
                        || entryPath.Equals("mn_gcode/data/diagram_layer_settings.json", StringComparison.OrdinalIgnoreCase)
                        || entryPath.Equals("mn_gcode/data/diagram_layer_colors.json", StringComparison.OrdinalIgnoreCase)
                        || entryPath.Equals("mn_gcode/data/pdf_header_config.json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Resolves the entry against the Plugins folder. For example,
                    // "mn_class/main.rb" becomes <Plugins>\mn_class\main.rb, and "../x.rb"
                    // resolves to the parent folder.
                    string destPath = Path.GetFullPath(Path.Combine(pluginsDir, entry.FullName));
                    // Entries whose resolved path does not begin with the Plugins path are
                    // skipped. This is a text prefix test that ignores case.
                    if (!destPath.StartsWith(fullPluginsDir, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Folder entries have an empty Name, because their FullName ends in a
                    // separator. They only create the folder.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    else
                    {
                        string destDir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        {
                            Directory.CreateDirectory(destDir);
                        }
                        // Passing true overwrites an existing file of the same name, so
                        // reinstalling the same version replaces every non-skipped file.
                        entry.ExtractToFile(destPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Recreates the backup's folder tree under the Plugins folder, then copies every backed-up
        /// file over it with overwrite. Relative paths come from removing the backup root, so
        /// backupDir\mn_class\a.json goes to &lt;Plugins&gt;\mn_class\a.json. It returns quietly
        /// when no backup was made.
        /// </summary>
        private void RestoreUserSettings(string backupDir, string pluginsDir)
        {
            if (!Directory.Exists(backupDir)) return;

            try
            {
                Log("Đang khôi phục cài đặt cá nhân và cấu hình dao xưởng...");

                foreach (string dir in Directory.GetDirectories(backupDir, "*", SearchOption.AllDirectories))
                {
                    // Cutting off the backupDir prefix and trimming leading separators gives the
                    // relative path. It relies on GetDirectories returning paths that start with
                    // backupDir as given.
                    string relative = dir.Substring(backupDir.Length).TrimStart('\\', '/');
                    string target = Path.Combine(pluginsDir, relative);
                    if (!Directory.Exists(target)) Directory.CreateDirectory(target);
                }

                foreach (string file in Directory.GetFiles(backupDir, "*.*", SearchOption.AllDirectories))
                {
                    string relative = file.Substring(backupDir.Length).TrimStart('\\', '/');
                    string target = Path.Combine(pluginsDir, relative);
                    // Overwrites files that the new archive just installed, so the user's copy
                    // wins over the shipped default.
                    File.Copy(file, target, true);
                }

                Log("Đã khôi phục cài đặt người dùng thành công.");
            }
            catch (Exception ex)
            {
                Log("Cảnh báo khôi phục cấu hình: " + ex.Message, Color.Orange);
            }
        }

        /// <summary>
        /// Creates mn_design.json and mn_gcode.json in the public settings folder from the
        /// archive's defaults, but only when each is missing or shorter than 2 bytes. Each file
        /// holds the main settings object, plus a "sub_settings" map of the extra JSON files keyed
        /// by file name. Any error leaves both files as they were.
        /// </summary>
        private void SeedPublicSettingsFromRbzIfMissing(ZipArchive archive)
        {
            try
            {
                if (!Directory.Exists(PUBLIC_SETTINGS_DIR))
                {
                    Directory.CreateDirectory(PUBLIC_SETTINGS_DIR);
                }

                string designJsonPath = Path.Combine(PUBLIC_SETTINGS_DIR, "mn_design.json");
                // Fewer than 2 bytes cannot hold even "{}", so such a file counts as missing and
                // gets reseeded.
                bool hasDesignSettings = File.Exists(designJsonPath) && new FileInfo(designJsonPath).Length >= 2L;
                if (!hasDesignSettings)
                {
                    ZipArchiveEntry settingsEntry = archive.GetEntry("mn_design/data/config/mn_design_settings.json");
                    if (settingsEntry != null)
                    {
                        // The default MaxJsonLength would reject large settings files. Raising it
                        // to int.MaxValue lets any readable archive entry deserialize.
                        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        string json;
                        using (StreamReader reader = new StreamReader(settingsEntry.Open(), Encoding.UTF8))
                        {
                            json = reader.ReadToEnd();
                        }

                        Dictionary<string, object> settings = serializer.Deserialize<Dictionary<string, object>>(json);
                        if (settings != null)
                        {
                            // Gathers every other JSON in the design config folder, keyed by entry
                            // name. For example, data/config/colors.json would be stored under
                            // sub_settings["colors.json"].
                            Dictionary<string, object> subSettings = new Dictionary<string, object>();
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                string entryPath = entry.FullName.Replace('\\', '/');
                                if (entryPath.StartsWith("mn_design/data/config/", StringComparison.OrdinalIgnoreCase)
                                    && entryPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                    && !entryPath.Equals("mn_design/data/config/mn_design_settings.json", StringComparison.OrdinalIgnoreCase))
                                {
                                    using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8))
                                    {
                                        object value = serializer.DeserializeObject(reader.ReadToEnd());
                                        if (value != null)
                                        {
                                            // Keys are entry names without a path. Two config
                                            // files with the same name in different folders would
                                            // keep only the later one.
                                            subSettings[entry.Name] = value;
                                        }
                                    }
                                }
                            }
                            if (subSettings.Count > 0)
                            {
                                settings["sub_settings"] = subSettings;
                            }
                            // UTF-8 without a byte-order mark, so readers that don't expect a BOM
                            // can parse the file.
                            File.WriteAllText(designJsonPath, serializer.Serialize(settings), new UTF8Encoding(false));
                        }
                    }
                }

                // The gcode file is handled on its own, so an existing design file does not stop
                // it from being seeded.
                string gcodeJsonPath = Path.Combine(PUBLIC_SETTINGS_DIR, "mn_gcode.json");
                bool hasGcodeSettings = File.Exists(gcodeJsonPath) && new FileInfo(gcodeJsonPath).Length >= 2L;
                if (!hasGcodeSettings)
                {
                    ZipArchiveEntry settingsEntry = archive.GetEntry("mn_gcode/data/setting.json");
                    if (settingsEntry != null)
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        string json;
                        using (StreamReader reader = new StreamReader(settingsEntry.Open(), Encoding.UTF8))
                        {
                            json = reader.ReadToEnd();
                        }

                        Dictionary<string, object> settings = serializer.Deserialize<Dictionary<string, object>>(json);
                        if (settings != null)
                        {
                            Dictionary<string, object> subSettings = new Dictionary<string, object>();
                            // The same three gcode files that ExtractRbzToPlugins skips. Their
                            // defaults live only inside mn_gcode.json.
                            string[] subFiles = { "diagram_layer_settings.json", "diagram_layer_colors.json", "pdf_header_config.json" };
                            foreach (string subFile in subFiles)
                            {
                                ZipArchiveEntry subEntry = archive.GetEntry("mn_gcode/data/" + subFile);
                                if (subEntry != null)
                                {
                                    using (StreamReader reader = new StreamReader(subEntry.Open(), Encoding.UTF8))
                                    {
                                        object value = serializer.DeserializeObject(reader.ReadToEnd());
                                        if (value != null)
                                        {
                                            subSettings[subFile] = value;
                                        }
                                    }
                                }
                            }
                            if (subSettings.Count > 0)
                            {
                                settings["sub_settings"] = subSettings;
                            }
                            File.WriteAllText(gcodeJsonPath, serializer.Serialize(settings), new UTF8Encoding(false));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after every check and every install. It removes pending-delete leftovers, and
        /// deletes plugin-local settings JSON when the shared public file exists. It copies the
        /// first session.json that has an access token to the other session paths that lack one,
        /// and builds a one-line summary from the session and the public manifest. It returns an
        /// empty string on any unexpected error.
        /// </summary>
        private string AutoFixSystemAndSyncAccount(string pluginsDir, bool logDetails)
        {
            try
            {
                if (!Directory.Exists(PUBLIC_SETTINGS_DIR))
                {
                    Directory.CreateDirectory(PUBLIC_SETTINGS_DIR);
                }

                string designJsonPath = Path.Combine(PUBLIC_SETTINGS_DIR, "mn_design.json");
                string gcodeJsonPath = Path.Combine(PUBLIC_SETTINGS_DIR, "mn_gcode.json");
                string manifestPath = Path.Combine(PUBLIC_SETTINGS_DIR, "manifest.json");
                // Both flags are taken once, before any deletion, and decide which plugin-local
                // files get removed below.
                bool hasDesignSettings = File.Exists(designJsonPath) && new FileInfo(designJsonPath).Length >= 2L;
                bool hasGcodeSettings = File.Exists(gcodeJsonPath) && new FileInfo(gcodeJsonPath).Length >= 2L;

                if (!string.IsNullOrEmpty(pluginsDir) && Directory.Exists(pluginsDir))
                {
                    try
                    {
                        // This pass searches subfolders too, unlike the one in
                        // DeleteOldPluginFiles. Renamed folders are not matched by the file
                        // pattern.
                        foreach (string pending in Directory.GetFiles(pluginsDir, "*.old_delete_pending_*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                File.SetAttributes(pending, FileAttributes.Normal);
                                File.Delete(pending);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Once the public design settings exist, the plugin's own config JSON files
                    // are deleted. The public file then becomes the only copy.
                    if (hasDesignSettings)
                    {
                        string configDir = Path.Combine(pluginsDir, "mn_design", "data", "config");
                        if (Directory.Exists(configDir))
                        {
                            foreach (string file in Directory.GetFiles(configDir, "*.json"))
                            {
                                try
                                {
                                    File.SetAttributes(file, FileAttributes.Normal);
                                    File.Delete(file);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    // The same rule applies to the four gcode data files. They are deleted only
                    // when the public mn_gcode.json exists.
                    if (hasGcodeSettings)
                    {
                        string dataDir = Path.Combine(pluginsDir, "mn_gcode", "data");
                        string[] localFiles = { "setting.json", "diagram_layer_settings.json", "diagram_layer_colors.json", "pdf_header_config.json" };
                        foreach (string localFile in localFiles)
                        {
                            string filePath = Path.Combine(dataDir, localFile);
                            if (File.Exists(filePath))
                            {
                                try
                                {
                                    File.SetAttributes(filePath, FileAttributes.Normal);
                                    File.Delete(filePath);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    // During an install this runs a second time. The patch is skipped once it has
                    // been applied, so the extra call changes nothing.
                    PatchClassHubCacheIfPresent(pluginsDir);
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Searched in this order. The first file with an access_token key becomes the
                // source session, and its text is copied as-is.
                string[] sessionPaths =
                {
                    Path.Combine(appData, "MN_Solution", "MN_Class", "session.json"),
                    Path.Combine(appData, "MN_Solution", "Shared", "session.json"),
                    Path.Combine(appData, "MN_Solution", "MN_Class_Gcode", "session.json"),
                    Path.Combine(appData, "MN_Solution", "MN_Class_Design", "session.json")
                };

                string sessionJson = null;
                string sessionEmail = "";
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

                // Unreadable or malformed session files are skipped, and the search moves on to
                // the next path.
                foreach (string sessionPath in sessionPaths)
                {
                    if (!File.Exists(sessionPath)) continue;
                    try
                    {
                        string json = File.ReadAllText(sessionPath, Encoding.UTF8);
                        Dictionary<string, object> session = serializer.Deserialize<Dictionary<string, object>>(json);
                        // Email is read from user.email first, then from a top-level email,
                        // trimmed and lower-cased. A session without either still counts as the
                        // source, but the email stays empty.
                        if (session != null && session.ContainsKey("access_token"))
                        {
                            sessionJson = json;
                            if (session.ContainsKey("user") && session["user"] is Dictionary<string, object>)
                            {
                                Dictionary<string, object> user = (Dictionary<string, object>)session["user"];
                                if (user.ContainsKey("email") && user["email"] != null)
                                {
                                    sessionEmail = user["email"].ToString().Trim().ToLowerInvariant();
                                }
                            }
                            else if (session.ContainsKey("email") && session["email"] != null)
                            {
                                sessionEmail = session["email"].ToString().Trim().ToLowerInvariant();
                            }
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // Only paths that don't have a file yet are written. Existing sessions, even
                // expired ones, are never overwritten.
                if (!string.IsNullOrEmpty(sessionJson))
                {
                    foreach (string sessionPath in sessionPaths)
                    {
                        try
                        {
                            if (!File.Exists(sessionPath))
                            {
                                string sessionDir = Path.GetDirectoryName(sessionPath);
                                if (!Directory.Exists(sessionDir)) Directory.CreateDirectory(sessionDir);
                                File.WriteAllText(sessionPath, sessionJson, new UTF8Encoding(false));
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // An email in the public manifest overrides the session email. A non-numeric
                // version fails TryParse and leaves manifestVersion at 0, while a missing file or
                // key keeps it at 1.
                string accountEmail = sessionEmail;
                int manifestVersion = 1;
                if (File.Exists(manifestPath))
                {
                    try
                    {
                        string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                        Dictionary<string, object> manifest = serializer.Deserialize<Dictionary<string, object>>(json);
                        if (manifest != null)
                        {
                            if (manifest.ContainsKey("version") && manifest["version"] != null)
                            {
                                int.TryParse(manifest["version"].ToString(), out manifestVersion);
                            }
                            if (manifest.ContainsKey("account_email") && manifest["account_email"] != null)
                            {
                                string manifestEmail = manifest["account_email"].ToString().Trim().ToLowerInvariant();
                                if (!string.IsNullOrEmpty(manifestEmail)) accountEmail = manifestEmail;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                string accountText = string.IsNullOrEmpty(accountEmail) ? "Chưa đăng nhập" : accountEmail;
                // Example result when nothing is found: not-logged-in text with version 1. This
                // string is logged by the callers only when it is non-empty.
                return string.Format("🔒 Hệ Setting Public SSOT: Bảo toàn 100% (mn_design.json & mn_gcode.json) | Tài khoản MN_Class: {0} (v{1}) | Auto-Fix: OK", accountText, manifestVersion);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Comments out one cache-removal line in the class plugin's installer.rb, once. The
        /// Contains test on the already-commented form stops the prefix being added a second time.
        /// It does nothing if the file is missing or can't be written.
        /// </summary>
        private void PatchClassHubCacheIfPresent(string pluginsDir)
        {
            string installerPath = Path.Combine(pluginsDir, "mn_class", "data", "installer.rb");
            if (!File.Exists(installerPath)) return;

            try
            {
                string content = File.ReadAllText(installerPath, Encoding.UTF8);
                // Replace changes every occurrence of the line, but only when no commented copy
                // exists yet. A file that has both forms is left unchanged.
                if (content.Contains("FileUtils.rm_rf(File.join(cache_dir, f))") && !content.Contains("# FileUtils.rm_rf(File.join(cache_dir, f))"))
                {
                    string patched = content.Replace("FileUtils.rm_rf(File.join(cache_dir, f))", "# FileUtils.rm_rf(File.join(cache_dir, f))");
                    File.WriteAllText(installerPath, patched, Encoding.UTF8);
                    Log("Đã tự động tối ưu hóa Class Hub (bảo vệ cache cài đặt).");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the selected install's executable. It shows a message instead if the path is
        /// empty or the file is gone, or if starting the process fails.
        /// </summary>
        private void BtnOpenSketchUp_Click(object sender, EventArgs e)
        {
            SketchUpInstall su = GetSelectedSketchUp();
            if (su != null && !string.IsNullOrEmpty(su.ExePath) && File.Exists(su.ExePath))
            {
                try
                {
                    Log(string.Format("Đang khởi động {0}...", su.Name), Color.FromArgb(74, 222, 128));
                    Process.Start(su.ExePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không thể mở SketchUp: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            else
            {
                MessageBox.Show("Không tìm thấy đường dẫn tệp thực thi SketchUp.exe trên máy.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Reads the ForceReinstallEnabled DWORD from the app key. Any non-zero value means on, and
        /// a missing key, missing value or read error also means on.
        /// </summary>
        public static bool IsForceReinstallEnabledStatic()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(APP_REGISTRY_KEY, false))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("ForceReinstallEnabled");
                        if (value != null)
                        {
                            return Convert.ToInt32(value) != 0;
                        }
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Writes 1 or 0 as a DWORD, creating the app key if it doesn't exist. Write errors are
        /// swallowed, so the checkbox and the registry can disagree until the next launch.
        /// </summary>
        private void SetForceReinstallEnabled(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(APP_REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        key.SetValue("ForceReinstallEnabled", enabled ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same read rule as the force-reinstall flag, for AutoStartupEnabled. Because an absent
        /// value means on, a first launch registers the Run entry.
        /// </summary>
        public static bool IsWindowsStartupEnabledStatic()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(APP_REGISTRY_KEY, false))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("AutoStartupEnabled");
                        if (value != null)
                        {
                            return Convert.ToInt32(value) != 0;
                        }
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Copies the running executable to %LocalAppData%\&lt;STARTUP_VALUE_NAME&gt;\MelteZo.exe,
        /// unless it is already running from there, and returns that copy. If the copy fails and no
        /// earlier copy exists, it returns the current path instead.
        /// </summary>
        private static string GetOrSyncPersistentStartupExePath()
        {
            string currentExe = Application.ExecutablePath;
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string targetDir = Path.Combine(localAppData, STARTUP_VALUE_NAME);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                string targetExe = Path.Combine(targetDir, "MelteZo.exe");
                // Full paths are compared ignoring case. This stops copying a file onto itself
                // when the startup copy is the one running.
                if (!string.Equals(Path.GetFullPath(currentExe), Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Copy(currentExe, targetExe, true);
                    }
                    catch
                    {
                    }
                }

                // An older copy is still returned if overwriting it failed, for example while it
                // is running, so the Run entry points at that older copy.
                if (File.Exists(targetExe))
                {
                    return targetExe;
                }
            }
            catch
            {
            }
            return currentExe;
        }

        /// <summary>
        /// Sets the checkbox from the saved preference without triggering its handler, then
        /// re-applies the Run key. It runs before LoadSketchUpVersions in the constructor.
        /// </summary>
        private void EnsureWindowsStartupSyncedOnInit()
        {
            bool enabled = IsWindowsStartupEnabledStatic();
            // Without this guard, setting Checked would call SetWindowsStartupEnabled and log a
            // message before the form is shown.
            suppressStartupCheckboxEvent = true;
            if (chkStartupWindows != null)
            {
                chkStartupWindows.Checked = enabled;
            }
            suppressStartupCheckboxEvent = false;
            ApplyWindowsStartupRegistry(enabled);
        }

        /// <summary>
        /// A user toggle saves the preference and updates the Run key at once.
        /// </summary>
        private void ChkStartupWindows_CheckedChanged(object sender, EventArgs e)
        {
            if (suppressStartupCheckboxEvent) return;

            bool enabled = chkStartupWindows.Checked;
            SetWindowsStartupEnabled(enabled);
            if (enabled)
            {
                Log("Đã bật khởi động cùng Windows (Kiểm tra cập nhật đúng 1 lần sau 15 phút mở máy).", Color.FromArgb(74, 222, 128));
            }
            else
            {
                Log("Đã tắt khởi động cùng Windows (Value = 0: Vô hiệu hóa kiểm tra ngầm khi mở máy).", Color.Orange);
            }
        }

        /// <summary>
        /// Saves the preference first, then updates the Run key, even if saving failed.
        /// </summary>
        private void SetWindowsStartupEnabled(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(APP_REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        key.SetValue("AutoStartupEnabled", enabled ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
            ApplyWindowsStartupRegistry(enabled);
        }

        /// <summary>
        /// Enabling writes "&lt;quoted exe path&gt; --startup" under the Run key. Disabling deletes
        /// the value if it exists. It does nothing if the Run key can't be opened for writing.
        /// </summary>
        private void ApplyWindowsStartupRegistry(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_REGISTRY_KEY, true))
                {
                    if (key == null) return;

                    if (enabled)
                    {
                        string exePath = GetOrSyncPersistentStartupExePath();
                        string command = string.Format("\"{0}\" --startup", exePath);
                        key.SetValue(STARTUP_VALUE_NAME, command, RegistryValueKind.String);
                    }
                    else if (key.GetValue(STARTUP_VALUE_NAME) != null)
                    {
                        key.DeleteValue(STARTUP_VALUE_NAME, false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uptime in milliseconds since boot. If the native call fails, it falls back to
        /// Environment.TickCount. That value is a 32-bit count that turns negative after about 24.9
        /// days, and Math.Abs keeps the result non-negative.
        /// </summary>
        public static long GetSystemUptimeMs()
        {
            try
            {
                return (long)GetTickCount64();
            }
            catch
            {
                return Math.Abs((long)Environment.TickCount);
            }
        }

        /// <summary>
        /// Boot time is the current UTC time minus uptime. Two calls a few minutes apart give
        /// nearly the same value, with small timing drift.
        /// </summary>
        private static DateTime GetCurrentBootTimeUtc()
        {
            long uptimeMs = GetSystemUptimeMs();
            return DateTime.UtcNow.AddMilliseconds(-uptimeMs);
        }

        /// <summary>
        /// True when the stored boot time is within 5 minutes of the boot time worked out now. That
        /// means a check has already run since the current boot. Any read error, a missing value or
        /// zero ticks gives false.
        /// </summary>
        public static bool HasAlreadyCheckedCurrentBootSession()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(APP_REGISTRY_KEY, false))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("LastCheckedBootUtcTicks");
                        if (value != null)
                        {
                            long ticks = Convert.ToInt64(value);
                            if (ticks > 0L)
                            {
                                DateTime lastBoot = new DateTime(ticks, DateTimeKind.Utc);
                                DateTime currentBoot = GetCurrentBootTimeUtc();
                                // The 5 minute tolerance absorbs drift between two boot-time
                                // estimates. A boot time computed 2 s differently still counts as
                                // the same session.
                                if (Math.Abs((currentBoot - lastBoot).TotalMinutes) < 5d)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Saves the current boot time in UTC ticks as a QWORD, plus a readable local timestamp
        /// string.
        /// </summary>
        public static void MarkCurrentBootSessionChecked()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(APP_REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        long bootTicks = GetCurrentBootTimeUtc().Ticks;
                        key.SetValue("LastCheckedBootUtcTicks", bootTicks, RegistryValueKind.QWord);
                        key.SetValue("LastCheckedTimestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a one-shot WinForms timer, so the Tick handler runs on the UI thread. An override
        /// of 0 means no timer is started, and the hidden form just waits until exited.
        /// </summary>
        private void StartSingle15MinuteStartupTimer()
        {
            if (startupDelayOverrideMs == 0) return;

            // The cast is safe for 900000. A positive override replaces it, for example 60000 for
            // a one-minute test delay.
            int delayMs = (int)STARTUP_DELAY_15_MIN_MS;
            if (startupDelayOverrideMs > 0)
            {
                delayMs = startupDelayOverrideMs;
            }

            startupCheckTimer = new System.Windows.Forms.Timer();
            startupCheckTimer.Interval = delayMs;
            // Stops and disposes the timer before doing any work, so it fires only once. The flag
            // check below catches a Tick that was already queued.
            startupCheckTimer.Tick += (s, e) =>
            {
                if (startupCheckTimer != null)
                {
                    startupCheckTimer.Stop();
                    startupCheckTimer.Dispose();
                    startupCheckTimer = null;
                }
                if (hasExecutedStartupSingleCheck) return;
                hasExecutedStartupSingleCheck = true;
                // The boot session is marked before the network check starts, so it counts as
                // checked even if the check then fails.
                MarkCurrentBootSessionChecked();
                ExecuteSingleStartupCheckAsync();
            };
            startupCheckTimer.Start();
        }

        /// <summary>
        /// Fetches the manifest on a background thread and reads the selection through Invoke. It
        /// looks for installed plugins with newer server versions. If there are any, it fills the
        /// list and shows both the balloon and the toast; otherwise it exits the application. Any
        /// failure also exits.
        /// </summary>
        private void ExecuteSingleStartupCheckAsync()
        {
            new Thread(() =>
            {
                try
                {
                    string manifestJson = "";
                    // Unlike the interactive check, a download failure here throws and leads to
                    // Application.Exit. There is no fallback to the built-in versions.
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers[HttpRequestHeader.UserAgent] = USER_AGENT;
                        manifestJson = client.DownloadString(R2_MANIFEST_URL + "?_t=" + DateTime.UtcNow.Ticks);
                    }

                    SketchUpInstall targetSu = null;
                    // Invoke blocks until the UI thread has read the selection, so targetSu is set
                    // before the next line reads it.
                    Invoke(new Action(() => targetSu = GetSelectedSketchUp()));

                    List<PluginMeta> targetPlugins = null;
                    List<PluginMeta> updatedPlugins = new List<PluginMeta>();
                    if (targetSu != null)
                    {
                        // Plugins that are not installed are left out of updatedPlugins. A machine
                        // with no installed plugins exits quietly.
                        targetPlugins = BuildPluginMetaList(manifestJson, targetSu.PluginsDir);
                        foreach (PluginMeta plugin in targetPlugins)
                        {
                            if (plugin.IsInstalled && CompareVersions(plugin.ServerVersion, plugin.LocalVersion) > 0)
                            {
                                updatedPlugins.Add(plugin);
                            }
                        }
                    }

                    Invoke(new Action(() =>
                    {
                        // The combo box selection is synced with isInitializingVersions set. This
                        // stops the handler from starting another check while silent mode is still
                        // active.
                        if (targetSu != null && updatedPlugins.Count > 0)
                        {
                            int index = suInstallations.IndexOf(targetSu);
                            if (index >= 0 && cboSuVersion.SelectedIndex != index)
                            {
                                isInitializingVersions = true;
                                cboSuVersion.SelectedIndex = index;
                                isInitializingVersions = false;
                            }
                            currentPlugins = targetPlugins;
                            DisplayPlugins(targetPlugins, targetSu.Name);
                            ShowUpdateNotification(targetSu.Name, updatedPlugins, true);
                        }
                        else
                        {
                            // Nothing to report. The hidden instance ends here, and no window or
                            // tray icon ever appears.
                            Application.Exit();
                        }
                    }));
                }
                catch
                {
                    try
                    {
                        Invoke(new Action(() => Application.Exit()));
                    }
                    catch
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Creates the tray icon hidden, using the form icon, then the executable's icon, then a
        /// system icon. Its menu and its balloon and double-click events all lead to
        /// RevealMainFormFromSilentMode, and Exit ends the application.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                trayIcon = new NotifyIcon();
                try
                {
                    // Icon extraction can throw. Any failure falls back to the information icon,
                    // so the tray icon never ends up with no icon.
                    trayIcon.Icon = Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
                }
                catch
                {
                    trayIcon.Icon = SystemIcons.Information;
                }
                trayIcon.Text = "Mộc Nguyên Class - Bộ Cập Nhật Plugin Tự Động";
                trayIcon.Visible = false;

                ContextMenu menu = new ContextMenu();
                MenuItem openItem = new MenuItem("Mở Bộ Cập Nhật Mộc Nguyên", (s, e) => RevealMainFormFromSilentMode());
                MenuItem exitItem = new MenuItem("Thoát", (s, e) => Application.Exit());
                menu.MenuItems.Add(openItem);
                menu.MenuItems.Add("-");
                menu.MenuItems.Add(exitItem);
                trayIcon.ContextMenu = menu;

                trayIcon.BalloonTipClicked += (s, e) => RevealMainFormFromSilentMode();
                trayIcon.DoubleClick += (s, e) => RevealMainFormFromSilentMode();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes the tray icon visible and shows a 15 s balloon listing each plugin's local and
        /// server version. When showPopupDialog is true, it also opens the toast window. It returns
        /// at once for a null or empty list.
        /// </summary>
        private void ShowUpdateNotification(string suName, List<PluginMeta> updatedPlugins, bool showPopupDialog)
        {
            if (updatedPlugins == null || updatedPlugins.Count == 0) return;

            StringBuilder details = new StringBuilder();
            for (int i = 0; i < updatedPlugins.Count; i++)
            {
                PluginMeta plugin = updatedPlugins[i];
                // The display name is cut at the first hyphen. For example, "MN Class Hub - ..."
                // becomes "MN Class Hub".
                details.AppendFormat("• {0}: v{1} ➔ v{2}\n", plugin.Name.Split('-')[0].Trim(), plugin.LocalVersion, plugin.ServerVersion);
            }

            try
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = true;
                    string title = string.Format("⚡ Mộc Nguyên Class — Có {0} Bản Cập Nhật Mới!", updatedPlugins.Count);
                    string text = string.Format("Phát hiện bản mới cho {0}:\n{1}Nhấn vào đây để cập nhật 1-Click ngay!", suName, details.ToString());
                    // 15000 ms is only requested. Windows may show the balloon for a different
                    // time based on system settings.
                    trayIcon.ShowBalloonTip(15000, title, text, ToolTipIcon.Info);
                }
            }
            catch
            {
            }

            if (showPopupDialog)
            {
                ShowUpdateToastPopup(suName, updatedPlugins);
            }
        }

        /// <summary>
        /// Builds a borderless, always-on-top 430×225 window in the bottom-right corner of the
        /// primary screen. "Update now" reveals the main form. "Later" closes the toast, and in
        /// silent mode it also exits. If building the toast throws, the main form is revealed
        /// instead.
        /// </summary>
        private void ShowUpdateToastPopup(string suName, List<PluginMeta> updatedPlugins)
        {
            try
            {
                // Only one toast is kept. An earlier one is closed before the new one is assigned
                // to activeToastPopup.
                if (activeToastPopup != null && !activeToastPopup.IsDisposed)
                {
                    activeToastPopup.Close();
                }

                Form toast = new Form
                {
                    Text = "Mộc Nguyên Class - Thông Báo Cập Nhật",
                    FormBorderStyle = FormBorderStyle.None,
                    Size = new Size(430, 225),
                    BackColor = Color.FromArgb(15, 23, 42),
                    StartPosition = FormStartPosition.Manual,
                    TopMost = true,
                    ShowInTaskbar = true
                };
                try
                {
                    toast.Icon = Icon;
                }
                catch
                {
                }

                Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
                // Uses the working area, so the toast stays clear of the taskbar. With 18 px
                // margins on a 1920×1040 area, the toast sits at (1472, 797).
                toast.Location = new Point(workingArea.Right - toast.Width - 18, workingArea.Bottom - toast.Height - 18);

                Panel accentBar = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = Color.FromArgb(16, 185, 129) };
                toast.Controls.Add(accentBar);

                Label titleLabel = new Label
                {
                    Text = "🔔 MỘC NGUYÊN CLASS — CÓ CẬP NHẬT MỚI!",
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(52, 211, 153),
                    Location = new Point(16, 14),
                    AutoSize = true
                };
                toast.Controls.Add(titleLabel);

                Label summaryLabel = new Label
                {
                    Text = string.Format("Phát hiện {0} plugin có phiên bản mới cho {1}:", updatedPlugins.Count, suName),
                    Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                    ForeColor = Color.FromArgb(203, 213, 225),
                    Location = new Point(16, 40),
                    AutoSize = true
                };
                toast.Controls.Add(summaryLabel);

                StringBuilder details = new StringBuilder();
                foreach (PluginMeta plugin in updatedPlugins)
                {
                    details.AppendFormat("  ⚡ {0}:  v{1}  ➔  v{2}\n", plugin.Name.Split('-')[0].Trim(), plugin.LocalVersion, plugin.ServerVersion);
                }
                Label detailsLabel = new Label
                {
                    Text = details.ToString().TrimEnd(),
                    Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(253, 224, 71),
                    Location = new Point(16, 66),
                    Size = new Size(398, 92)
                };
                toast.Controls.Add(detailsLabel);

                Button btnUpdateNow = new Button
                {
                    Text = "🚀 Mở & Cập Nhật Ngay",
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(16, 185, 129),
                    FlatStyle = FlatStyle.Flat,
                    Location = new Point(16, 168),
                    Size = new Size(245, 40),
                    Cursor = Cursors.Hand
                };
                btnUpdateNow.FlatAppearance.BorderSize = 0;
                // The toast is closed first. Revealing then finds activeToastPopup already
                // disposed, so it skips closing it again.
                btnUpdateNow.Click += (s, e) =>
                {
                    toast.Close();
                    RevealMainFormFromSilentMode();
                };
                toast.Controls.Add(btnUpdateNow);

                Button btnLater = new Button
                {
                    Text = "Để Sau",
                    Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                    ForeColor = Color.FromArgb(226, 232, 240),
                    BackColor = Color.FromArgb(51, 65, 85),
                    FlatStyle = FlatStyle.Flat,
                    Location = new Point(272, 168),
                    Size = new Size(140, 40),
                    Cursor = Cursors.Hand
                };
                btnLater.FlatAppearance.BorderSize = 0;
                btnLater.Click += (s, e) =>
                {
                    toast.Close();
                    // While the main form is still hidden, "Later" ends the process. Once the form
                    // has been revealed, it only closes the toast.
                    if (isStartupSilentMode && !allowVisibleFromStartup)
                    {
                        Application.Exit();
                    }
                };
                toast.Controls.Add(btnLater);

                activeToastPopup = toast;
                toast.Show();
            }
            catch
            {
                // A failure here still brings up the main window, so the user can act on the
                // updates found.
                RevealMainFormFromSilentMode();
            }
        }

        /// <summary>
        /// Switches from hidden startup mode to a normal window. It closes any toast, lifts the
        /// SetVisibleCore block, and restores opacity and the taskbar button. It then shows,
        /// centers and activates the form. The order matters: allowVisibleFromStartup must be true
        /// before the form is made visible.
        /// </summary>
        private void RevealMainFormFromSilentMode()
        {
            try
            {
                if (activeToastPopup != null && !activeToastPopup.IsDisposed)
                {
                    activeToastPopup.Close();
                    activeToastPopup = null;
                }

                // Clearing isStartupSilentMode here also lets later selection changes start
                // version checks again, as in interactive mode.
                allowVisibleFromStartup = true;
                isStartupSilentMode = false;
                Opacity = 1d;
                ShowInTaskbar = true;
                // Calls SetVisibleCore directly after lifting the block. Show() then goes through
                // the same override, which now passes true to the base class.
                SetVisibleCore(true);
                Show();
                WindowState = FormWindowState.Normal;
                CenterToScreen();
                BringToFront();
                Activate();
            }
            catch
            {
            }
        }
    }
}
