/*
 * Runs a borderless WinForms installer whose whole interface is an HTML page hosted in a
 * WebBrowser control. The page calls back into C# through `window.external`, and C# drives the
 * page by invoking its `renderState`, `setNotice` and `updateStatus` script functions. SketchUp
 * installations are found in the registry, Program Files and the app-data folders, then listed
 * newest year first. Packages are downloaded or dropped, unpacked into the selected version's
 * Plugins folder and stamped with a version number. A remote version text is compared with local
 * stamps to flag updates. Network and disk work runs on the thread pool and returns to the UI
 * thread through `InvokeAction`, while `busy`, `selectedIndex`, `hasUpdate` and the
 * `updateCheckToken` counter keep those results consistent.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelleLix
{
    /// <summary>
    /// Holds all installer state in instance fields that are read and written only on the UI
    /// thread. Worker delegates either receive copies of what they need or post their results back
    /// through `InvokeAction`.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Used as the caption of every message box the form shows.
        /// </summary>
        public const string AppTitle = "Toy参数柜体工具安装器";
        public const string AppProduct = "Toy参数柜体工具";
        /// <summary>
        /// Name of the plugin's loader file. `ExtractRbz` requires it in a downloaded package,
        /// `UninstallPlugin` deletes it, and `ExtractVersionFromFile` reads a version string out of
        /// it.
        /// </summary>
        public const string PluginMarker = "Toy_Suite.rb";
        /// <summary>
        /// Companion folder of the marker file. It is replaced as a whole on install and deleted
        /// recursively on uninstall, and it also holds the version stamp that `WriteVersionStamp`
        /// writes.
        /// </summary>
        public const string PluginFolder = "Toy_Suite";
        /// <summary>
        /// Comes from the app config with a fallback. The lines below append "uploads/..." directly
        /// to it, so a configured value must end with a slash.
        /// </summary>
        public static readonly string SiteUrl = ConfigurationManager.AppSettings["SiteUrl"] ?? "https://plugin-portal.example/";
        /// <summary>
        /// Every fetch of the notice and version texts adds a cache-busting query in `FetchText`;
        /// the two package URLs are downloaded as they stand.
        /// </summary>
        public static readonly string DownloadUrl = SiteUrl + "uploads/toy.rbz";
        public static readonly string VersionUrl = SiteUrl + "uploads/banbenhao.txt";
        public static readonly string NoticeUrl = SiteUrl + "uploads/gonggao.txt";
        public static readonly string FgloaderUrl = SiteUrl + "uploads/fgloader.rbz";
        /// <summary>
        /// Stamp written inside the plugin folder. A second stamp with a different fixed name is
        /// written straight into the Plugins directory, and `ReadLocalVersion` reads both.
        /// </summary>
        public const string VersionStampFile = "toy_version.txt";
        /// <summary>
        /// Sent to the form's own handle by `BeginDragWindow`. It fakes a left-button press on the
        /// title area, so Windows runs its normal window-move loop even though the form has no
        /// border.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x0002;

        /// <summary>
        /// Used together with `SendMessage`: the control under the mouse gives up its capture
        /// before the fake caption click is posted.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Must keep the same field order and sizes as the shell's file-operation structure.
        /// Unicode marshalling matches the `CharSet` of the `SHFileOperation` import.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        /// <summary>
        /// `FO_DELETE` together with `FOF_ALLOWUNDO` makes the shell send the path to the Recycle
        /// Bin instead of deleting it. The other flags suppress the confirmation prompt, the error
        /// dialogs and the progress window.
        /// </summary>
        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_NOERRORUI = 0x0400;
        private const ushort FOF_SILENT = 0x0004;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        /// <summary>
        /// Created in `InitBrowser`. Its `Document` stays null or half loaded until
        /// `DocumentCompleted`, so every script call first checks it and swallows errors.
        /// </summary>
        private WebBrowser webBrowser;
        /// <summary>
        /// Replaced as a whole by `RefreshVersions`. Indices coming from the page refer to the list
        /// that was last pushed with `PushStateToJs`.
        /// </summary>
        private List<SketchUpInstall> installs = new List<SketchUpInstall>();
        /// <summary>
        /// Index into `installs`. `RefreshVersions` clamps it, and `Selected()` returns null when
        /// it is out of range, for example while the list is empty.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// Set only through `SetBusy`. Install, repair, uninstall, selection and drop handlers
        /// return early while it is true, and the page receives it as 1 or 0 to disable its
        /// buttons.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Describes only the selected install. It is cleared on every selection change and set
        /// again when the matching update check finishes.
        /// </summary>
        private bool hasUpdate;
        /// <summary>
        /// Last version string read from the server. It is empty when the fetch failed or no plugin
        /// is installed for the selection.
        /// </summary>
        private string remoteVersion = "";
        private string noticeFullText = "";
        /// <summary>
        /// Incremented once per update check. A finished check applies its result only if the
        /// counter still holds the value it took, so a slower older check cannot overwrite a newer
        /// one.
        /// </summary>
        private int updateCheckToken;
        /// <summary>
        /// A WinForms timer, so its `Tick` runs on the UI thread. It is stopped and disposed in the
        /// `Disposed` handler.
        /// </summary>
        private System.Windows.Forms.Timer noticeRefreshTimer;

        /// <summary>
        /// Adds one extra class-style bit to the parameters the base form builds before the window
        /// handle is created.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000;
                return cp;
            }
        }

        /// <summary>
        /// The order of steps matters here. The browser must be in `Controls` before
        /// `EnableDragDrop` walks the control tree, and the first refresh happens only when the
        /// page reports `DocumentCompleted`, not in this constructor.
        /// </summary>
        public MainForm()
        {
            Text = AppTitle;
            Width = 630;
            Height = 515;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ColorTranslator.FromHtml("#121620");
            DoubleBuffered = true;
            // Drop events on the form itself are wired by `EnableDragDrop`; drops that land on the
            // page are handled through the browser's `Navigating` event.
            AllowDrop = true;

            // If the icon cannot be extracted from the executable, the failure is ignored and the
            // form keeps its default icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            InitBrowser();

            // 每分钟重新加载一次电子公告
            noticeRefreshTimer = new System.Windows.Forms.Timer();
            noticeRefreshTimer.Interval = 60000; // 60 秒
            // Each tick starts a fresh background fetch. Overlapping fetches are not coordinated,
            // so whichever one finishes last decides the banner text.
            noticeRefreshTimer.Tick += (s, e) => {
                BeginLoadNotice();
            };
            noticeRefreshTimer.Start();

            // Disposing the timer here keeps further ticks from starting fetches that would post
            // to a form that is already gone.
            this.Disposed += (s, e) => {
                if (noticeRefreshTimer != null)
                {
                    noticeRefreshTimer.Stop();
                    noticeRefreshTimer.Dispose();
                }
            };

            // Recurses from the form through all child controls, including the WebBrowser added
            // above.
            EnableDragDrop(this);
        }

        /// <summary>
        /// Marshals work from pool threads onto the UI thread. Off the UI thread it posts with
        /// `BeginInvoke` and does not wait, and any failure to post, such as while the form is
        /// closing, is dropped. On the UI thread the action runs at once, so callers must not
        /// assume it is deferred.
        /// </summary>
        public void InvokeAction(Action act)
        {
            // After disposal nothing runs, which lets late worker callbacks end quietly.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(act);
                }
                catch 
                {
                }
            }
            else
            {
                act();
            }
        }

        /// <summary>
        /// Reached from the page's mouse-down handlers on the header. It does nothing when the
        /// window is maximized or minimized.
        /// </summary>
        public void BeginDragWindow()
        {
            if (this.WindowState == FormWindowState.Normal)
            {
                // The control under the mouse holds capture from the press. Releasing it lets the
                // posted caption message start the system move loop.
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            }
        }

        /// <summary>
        /// Builds the page host. Script on the page reaches C# through the `ScriptBridge` instance
        /// created with this form, and the first state push waits for `DocumentCompleted`.
        /// </summary>
        private void InitBrowser()
        {
            webBrowser = new WebBrowser();
            webBrowser.Dock = DockStyle.Fill;
            // The context menu, browser shortcuts and scrollbars are turned off and script errors
            // are hidden, so the page behaves like a fixed dialog rather than a browser.
            webBrowser.IsWebBrowserContextMenuEnabled = false;
            webBrowser.ScriptErrorsSuppressed = true;
            webBrowser.WebBrowserShortcutsEnabled = false;
            // Left on so that files dropped onto the page make the browser navigate to them;
            // `OnBrowserNavigating` turns that navigation into an install.
            webBrowser.AllowWebBrowserDrop = true;
            webBrowser.ObjectForScripting = new ScriptBridge(this);
            webBrowser.ScrollBarsEnabled = false;

            // Fires once the HTML is parsed and `renderState`/`setNotice` exist. Pushing state
            // earlier would reach a document without those functions.
            webBrowser.DocumentCompleted += (s, e) => {
                RefreshAll();
                BeginLoadNotice();
            };

            this.Controls.Add(webBrowser);
            // Encoded as UTF-8 to match the page's meta charset, so the Chinese text displays
            // correctly.
            byte[] htmlBytes = Encoding.UTF8.GetBytes(HtmlTemplate);
            webBrowser.DocumentStream = new MemoryStream(htmlBytes);
        }

        /// <summary>
        /// Verbatim string, so every double quote in the markup is doubled. The script functions
        /// `renderState`, `setNotice` and `updateStatus` are called by name and with fixed argument
        /// order from `InvokeScript`; renaming them here breaks `PushStateToJs`, `BeginLoadNotice`
        /// and `SetStatusJs`. The page treats its hasUpdate and isBusy arguments as numbers
        /// compared with `=== 1`.
        /// </summary>
        private const string HtmlTemplate = @"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"" />
<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"" />
<style>
* { box-sizing: border-box; margin: 0; padding: 0; user-select: none; -webkit-user-select: none; }
html, body {
    width: 100%;
    height: 100%;
    background: #090d16;
    color: #f1f5f9;
    font-family: 'Microsoft YaHei UI', 'Segoe UI', sans-serif;
    font-size: 13px;
    overflow: hidden;
    cursor: default;
    border: 1px solid #1e293b;
    position: relative;
}

/* 底层动态星空 Canvas */
#bg-stars {
    position: absolute;
    left: 0;
    top: 0;
    width: 100%;
    height: 100%;
    z-index: 0;
    pointer-events: none;
}

/* 顶部标题栏 */
.header-bar {
    position: relative;
    z-index: 2;
    height: 76px;
    background: linear-gradient(135deg, rgba(10, 14, 24, 0.88) 0%, rgba(22, 30, 46, 0.82) 100%);
    padding: 0 16px;
    display: flex;
    align-items: center;
    justify-content: space-between;
    border-bottom: 1px solid rgba(59, 130, 246, 0.2);
    box-shadow: 0 4px 16px rgba(0, 0, 0, 0.4);
}
.drag-region {
    position: absolute;
    left: 0; top: 0; right: 180px; bottom: 0;
    cursor: move;
}
.title-box {
    position: relative;
    z-index: 2;
    pointer-events: none;
}
.title-box h1 {
    font-size: 18px;
    font-weight: bold;
    color: #ffffff;
    letter-spacing: 0.5px;
    margin-bottom: 3px;
    text-shadow: 0 2px 10px rgba(59, 130, 246, 0.4);
}
.title-box p {
    font-size: 11.5px;
    color: #94a3b8;
}
.header-controls {
    display: flex;
    align-items: center;
    z-index: 10;
}
.btn-about {
    background: rgba(38, 50, 72, 0.85);
    color: #e2e8f0;
    border: 1px solid rgba(96, 165, 250, 0.4);
    border-radius: 4px;
    padding: 5px 14px;
    font-size: 12px;
    font-weight: bold;
    cursor: pointer;
    margin-right: 12px;
    transition: all 0.2s;
    outline: none;
}
.btn-about:hover {
    background: rgba(59, 130, 246, 0.6);
    border-color: #93c5fd;
    color: #ffffff;
    box-shadow: 0 0 12px rgba(59, 130, 246, 0.5);
}
.win-btn {
    width: 30px;
    height: 30px;
    display: flex;
    align-items: center;
    justify-content: center;
    border-radius: 4px;
    font-size: 14px;
    color: #94a3b8;
    cursor: pointer;
    margin-left: 4px;
    transition: all 0.15s;
    border: none;
    background: transparent;
    outline: none;
}
.win-btn:hover { background: rgba(51, 65, 85, 0.8); color: #ffffff; }
.win-btn.close:hover { background: #ef4444; color: #ffffff; }

/* 公告栏 - 沉浸式暗晶科技美化 */
.notice-bar {
    position: relative;
    z-index: 2;
    margin: 8px 12px 0 12px;
    height: 34px;
    background: rgba(18, 24, 38, 0.88);
    border: 1px solid rgba(245, 158, 11, 0.35);
    border-radius: 6px;
    display: flex;
    align-items: center;
    padding: 0 10px;
    overflow: hidden;
    box-shadow: 0 4px 16px rgba(0, 0, 0, 0.4), inset 0 1px 0 rgba(251, 191, 36, 0.1);
    transition: border-color 0.2s, box-shadow 0.2s;
}
.notice-bar:hover {
    border-color: rgba(245, 158, 11, 0.6);
    box-shadow: 0 4px 18px rgba(0, 0, 0, 0.5), 0 0 12px rgba(245, 158, 11, 0.2);
}
.notice-badge {
    display: flex;
    align-items: center;
    background: linear-gradient(135deg, rgba(245, 158, 11, 0.2) 0%, rgba(217, 119, 6, 0.28) 100%);
    color: #fbbf24;
    border: 1px solid rgba(245, 158, 11, 0.45);
    border-radius: 10px;
    padding: 2px 8px;
    font-size: 11px;
    font-weight: bold;
    white-space: nowrap;
    letter-spacing: 0.5px;
}
.notice-icon {
    font-size: 12px;
    margin-right: 4px;
}
.notice-divider {
    width: 1px;
    height: 14px;
    background: rgba(245, 158, 11, 0.25);
    margin: 0 10px;
    flex-shrink: 0;
}
.notice-content {
    flex: 1;
    overflow: hidden;
    position: relative;
    height: 22px;
    line-height: 22px;
}
.notice-fade-left {
    position: absolute;
    left: 0; top: 0; bottom: 0;
    width: 20px;
    background: linear-gradient(to right, rgba(18, 24, 38, 0.95), rgba(18, 24, 38, 0));
    z-index: 3;
    pointer-events: none;
}
.notice-fade-right {
    position: absolute;
    right: 0; top: 0; bottom: 0;
    width: 25px;
    background: linear-gradient(to left, rgba(18, 24, 38, 0.95), rgba(18, 24, 38, 0));
    z-index: 3;
    pointer-events: none;
}
.notice-marquee {
    position: absolute;
    white-space: nowrap;
    color: #fde68a;
    font-size: 12px;
    left: 0;
    letter-spacing: 0.3px;
    text-shadow: 0 1px 4px rgba(0, 0, 0, 0.6);
}

/* 主内容卡片 - 通透微磨砂质感 */
.main-card {
    position: relative;
    z-index: 2;
    margin: 8px 12px;
    background: rgba(24, 30, 44, 0.88);
    border: 1px solid rgba(59, 130, 246, 0.25);
    border-radius: 6px;
    padding: 12px;
    display: flex;
    height: 312px;
    box-shadow: 0 8px 30px rgba(0, 0, 0, 0.5), inset 0 1px 0 rgba(255, 255, 255, 0.05);
}
.version-pane {
    flex: 1;
    display: flex;
    flex-direction: column;
    margin-right: 14px;
    min-width: 0;
}
.pane-title {
    font-size: 12.5px;
    font-weight: bold;
    color: #f1f5f9;
    margin-bottom: 8px;
    letter-spacing: 0.3px;
}
.version-list {
    flex: 1;
    background: rgba(16, 21, 32, 0.85);
    border: 1px solid rgba(51, 65, 85, 0.8);
    border-radius: 4px;
    overflow-y: auto;
    padding: 4px;
}
.version-item {
    display: flex;
    align-items: center;
    justify-content: space-between;
    padding: 8px 12px;
    margin-bottom: 3px;
    border-radius: 4px;
    background: rgba(28, 35, 49, 0.8);
    border-left: 3px solid transparent;
    cursor: pointer;
    transition: all 0.15s;
}
.version-item:hover {
    background: rgba(38, 48, 68, 0.9);
}
.version-item.active {
    background: #2563eb;
    border-left: 3px solid #60a5fa;
    color: #ffffff;
    box-shadow: 0 2px 10px rgba(37, 99, 235, 0.4);
}
.version-item .ver-name {
    font-weight: 500;
    font-size: 13px;
}
.version-item .badge {
    font-size: 11px;
    padding: 2px 8px;
    border-radius: 10px;
    font-weight: 500;
    transition: all 0.15s;
}
/* 已安装：科技翡翠绿 */
.version-item .badge.installed {
    background: rgba(16, 185, 129, 0.18);
    color: #34d399;
    border: 1px solid rgba(16, 185, 129, 0.45);
}
/* 未安装：暗哑石板灰 */
.version-item .badge.uninstalled {
    background: rgba(100, 116, 139, 0.18);
    color: #94a3b8;
    border: 1px solid rgba(100, 116, 139, 0.3);
}
/* 有更新：琥珀橙金 */
.version-item .badge.update {
    background: rgba(245, 158, 11, 0.25);
    color: #fbbf24;
    border: 1px solid rgba(245, 158, 11, 0.6);
    font-weight: bold;
}

/* 选中项高亮时的徽章适配 */
.version-item.active .badge.installed {
    background: rgba(16, 185, 129, 0.35);
    color: #a7f3d0;
    border-color: rgba(52, 211, 153, 0.8);
}
.version-item.active .badge.uninstalled {
    background: rgba(255, 255, 255, 0.15);
    color: #cbd5e1;
    border-color: rgba(255, 255, 255, 0.3);
}
.version-item.active .badge.update {
    background: #f59e0b;
    color: #ffffff;
    border-color: #fbbf24;
    box-shadow: 0 0 8px rgba(245, 158, 11, 0.5);
}

/* 文字层级对比：未安装条目文字适度弱化 */
.version-item.item-uninstalled .ver-name {
    color: #8fa0b5;
}
.version-item.item-installed .ver-name {
    color: #f1f5f9;
}
.version-item.active .ver-name {
    color: #ffffff !important;
}

/* 操作面板 */
.action-pane {
    width: 232px;
    display: flex;
    flex-direction: column;
    padding-left: 6px;
}
.action-pane .pane-title {
    margin-bottom: 14px; /* 标题与按钮之间留出 14px 充足呼吸间隙 */
}
/* 第一行三个按钮：彻底放弃 IE 不支持的 gap，采用标准的 margin-right */
.btn-grid-row1 {
    display: flex;
    margin-bottom: 12px; /* 第一行与第二行垂直间隙 12px */
}
.btn-grid-row1 .btn {
    flex: 1;
    margin-right: 10px; /* 按钮横向间距 10px */
}
.btn-grid-row1 .btn:last-child {
    margin-right: 0 !important;
}

/* 第二行两个按钮 */
.btn-grid-row2 {
    display: flex;
    margin-bottom: 16px; /* 第二行与启动大按钮之间加大垂直间隙至 16px */
}
.btn-grid-row2 .btn {
    flex: 1;
    margin-right: 10px; /* 刷新与目录之间横向间距 10px */
}
.btn-grid-row2 .btn:last-child {
    margin-right: 0 !important;
}
.btn {
    border: none;
    outline: none;
    border-radius: 5px;
    font-family: inherit;
    font-size: 13px;
    cursor: pointer;
    display: flex;
    align-items: center;
    justify-content: center;
    transition: all 0.18s;
}
.btn-primary {
    background: #2563eb;
    color: #ffffff;
    font-weight: bold;
    flex: 1;
    height: 36px;
    box-shadow: 0 2px 8px rgba(37, 99, 235, 0.4);
}
.btn-primary:hover { background: #1d4ed8; box-shadow: 0 4px 12px rgba(37, 99, 235, 0.6); }
.btn-dark {
    background: rgba(38, 46, 62, 0.85);
    color: #e2e8f0;
    border: 1px solid rgba(75, 85, 99, 0.8);
    flex: 1;
    height: 36px;
}
.btn-dark:hover { background: rgba(55, 66, 88, 0.95); color: #ffffff; border-color: #6b7280; }
.btn-repair {
    background: #8b5cf6;
    color: #ffffff;
    font-weight: bold;
    flex: 1;
    height: 36px;
    box-shadow: 0 2px 8px rgba(139, 92, 246, 0.4);
}
.btn-repair:hover { background: #7c3aed; box-shadow: 0 4px 12px rgba(139, 92, 246, 0.6); }
.btn-launch {
    background: linear-gradient(135deg, #8b5cf6 0%, #7c3aed 100%);
    color: #ffffff;
    font-size: 15px;
    font-weight: bold;
    letter-spacing: 2px;
    height: 46px;
    width: 100%;
    border-radius: 6px;
    box-shadow: 0 4px 14px rgba(124, 58, 237, 0.45);
}
.btn-launch:hover {
    background: linear-gradient(135deg, #7c3aed 0%, #6d28d9 100%);
    box-shadow: 0 6px 18px rgba(124, 58, 237, 0.6);
}
.btn:disabled {
    opacity: 0.45;
    cursor: not-allowed;
}

/* 底部状态栏 */
.footer-bar {
    position: relative;
    z-index: 2;
    padding: 0 14px;
    margin-top: 4px;
}
.update-alert {
    font-size: 11px;
    font-weight: bold;
    color: #f59e0b;
    margin-bottom: 4px;
    display: none;
    cursor: pointer;
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
}
.progress-container {
    height: 6px;
    background: rgba(24, 30, 44, 0.85);
    border-radius: 3px;
    overflow: hidden;
    margin-bottom: 6px;
    border: 1px solid rgba(59, 130, 246, 0.3);
}
.progress-inner {
    height: 100%;
    width: 0%;
    background: linear-gradient(90deg, #38bdf8 0%, #3b82f6 50%, #a855f7 100%);
    transition: width 0.2s ease;
}
.status-text {
    font-size: 11.5px;
    color: #94a3b8;
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
}

/* 专属自定义 Tooltip - 绝对约束在窗口内部 */
.custom-tooltip {
    position: fixed;
    display: none;
    z-index: 99999;
    background: rgba(16, 22, 34, 0.97);
    color: #f1f5f9;
    border: 1px solid rgba(96, 165, 250, 0.5);
    box-shadow: 0 6px 20px rgba(0, 0, 0, 0.7), 0 0 12px rgba(59, 130, 246, 0.3);
    border-radius: 4px;
    padding: 7px 11px;
    font-size: 11.5px;
    line-height: 1.45;
    pointer-events: none;
    white-space: normal;
    max-width: 250px;
}
</style>
</head>
<body>

<!-- 动态星光璀璨科技背景 -->
<canvas id=""bg-stars""></canvas>

<!-- 窗口内部专属提示气泡 -->
<div id=""custom-tooltip"" class=""custom-tooltip""></div>

<div class=""header-bar"" id=""header-bar"">
    <div class=""drag-region"" id=""drag-region""></div>
    <div class=""title-box"">
        <h1>Toy参数柜体工具</h1>
        <p>下载最新版插件并安装到所选草图大师版本</p>
    </div>
    <div class=""header-controls"">
        <button class=""btn-about"" id=""btn-about"" data-tip=""访问官方主页 https://plugin-portal.example/"">关于</button>
        <button class=""win-btn"" id=""btn-min"" data-tip=""最小化窗口"">—</button>
        <button class=""win-btn close"" id=""btn-close"" data-tip=""关闭安装器"">✕</button>
    </div>
</div>

<div class=""notice-bar"" id=""notice-bar"" >
    <div class=""notice-badge"">
        <span class=""notice-icon"">📢</span>
        <span>公告</span>
    </div>
    <div class=""notice-divider""></div>
    <div class=""notice-content"" id=""notice-clip"">
        <div class=""notice-fade-left""></div>
        <div class=""notice-marquee"" id=""notice-text"">正在加载更新公告…</div>
        <div class=""notice-fade-right""></div>
    </div>
</div>

<div class=""main-card"">
    <div class=""version-pane"">
        <div class=""pane-title"">当前已安装的 SU 版本</div>
        <div class=""version-list"" id=""version-list""></div>
    </div>
    <div class=""action-pane"">
        <div class=""pane-title"">操作</div>
        <div class=""btn-grid-row1"">
            <button class=""btn btn-primary"" id=""btn-install"" data-tip=""下载最新版插件并安装 / 覆盖更新到所选草图大师版本"">安装</button>
            <button class=""btn btn-dark"" id=""btn-uninstall"" data-tip=""卸载所选草图大师版本中的 Toy参数柜体工具"">卸载</button>
            <button class=""btn btn-repair"" id=""btn-repair"" data-tip=""检测所选版本下全部 fgloader，确认后移入回收站并重新安装修复环境"">修复</button>
        </div>
        <div class=""btn-grid-row2"">
            <button class=""btn btn-dark"" id=""btn-refresh"" data-tip=""重新刷新草图大师版本列表并检测更新"">刷新</button>
            <button class=""btn btn-dark"" id=""btn-dir"" data-tip=""直接在资源管理器中打开所选版本的 Plugins 插件目录"">目录</button>
        </div>
        <button class=""btn btn-launch"" id=""btn-launch"" data-tip=""一键启动所选版本的草图大师"">启 动</button>
    </div>
</div>

<div class=""footer-bar"">
    <div class=""update-alert"" id=""update-alert"" data-tip=""点击立即执行升级安装""></div>
    <div class=""progress-container"">
        <div class=""progress-inner"" id=""progress-bar""></div>
    </div>
    <div class=""status-text"" id=""status-text"">就绪</div>
</div>

<script>
// 1. 璀璨丰富的多层动态星空 + 十字星芒 + 流星系统
(function initStars() {
    var canvas = document.getElementById('bg-stars');
    if (!canvas || !canvas.getContext) return;
    var ctx = canvas.getContext('2d');
    var w, h;
    function resize() {
        w = canvas.width = window.innerWidth || document.documentElement.clientWidth || 630;
        h = canvas.height = window.innerHeight || document.documentElement.clientHeight || 515;
    }
    resize();
    window.onresize = resize;

    // 星星色板：冰蓝、霓虹青、星幻紫、暖金、高亮纯白
    var colors = [
        '160, 210, 255', // 冰蓝
        '125, 230, 255', // 霓虹青
        '190, 170, 255', // 星幻紫
        '255, 235, 170', // 暖金
        '255, 255, 255'  // 纯白
    ];

    // 生成 200 颗多层次星光
    var stars = [];
    var count = 200;
    for (var i = 0; i < count; i++) {
        var isCross = (i < 18); // 前 18 颗为大号十字闪耀星
        stars.push({
            x: Math.random() * (w || 630),
            y: Math.random() * (h || 515),
            r: isCross ? (Math.random() * 1.5 + 2.0) : (Math.random() * 1.3 + 0.5),
            color: colors[Math.floor(Math.random() * colors.length)],
            alpha: Math.random() * 0.7 + 0.2,
            dAlpha: (Math.random() * 0.02 + 0.008) * (Math.random() > 0.5 ? 1 : -1),
            vx: (Math.random() - 0.5) * 0.22,
            vy: (Math.random() - 0.5) * 0.22,
            isCross: isCross,
            flareAngle: Math.random() * Math.PI
        });
    }

    // 划过星空的轻盈流星
    var shootingStars = [];
    function spawnShootingStar() {
        if (shootingStars.length >= 2) return;
        shootingStars.push({
            x: Math.random() * w * 0.8,
            y: Math.random() * (h * 0.4),
            len: Math.random() * 70 + 50,
            speed: Math.random() * 4 + 5,
            angle: Math.PI / 4 + (Math.random() - 0.5) * 0.2, // 约45度角
            alpha: 1.0
        });
    }
    // 随机产生流星
    setInterval(spawnShootingStar, 3500);

    function render() {
        ctx.clearRect(0, 0, w, h);

        // 绘制星空粒子
        for (var i = 0; i < stars.length; i++) {
            var s = stars[i];
            s.alpha += s.dAlpha;
            if (s.alpha > 0.95) { s.alpha = 0.95; s.dAlpha = -Math.abs(s.dAlpha); }
            else if (s.alpha < 0.12) { s.alpha = 0.12; s.dAlpha = Math.abs(s.dAlpha); }

            s.x += s.vx;
            s.y += s.vy;
            if (s.x < 0) s.x = w;
            if (s.x > w) s.x = 0;
            if (s.y < 0) s.y = h;
            if (s.y > h) s.y = 0;

            // 绘制基础光核
            ctx.beginPath();
            ctx.arc(s.x, s.y, s.r, 0, Math.PI * 2);
            ctx.fillStyle = 'rgba(' + s.color + ', ' + s.alpha + ')';
            ctx.fill();

            // 特效星：十字闪耀光芒（当亮度较高时放射微光）
            if (s.isCross && s.alpha > 0.4) {
                var flareLen = s.r * (s.alpha * 4.5);
                ctx.beginPath();
                ctx.moveTo(s.x - flareLen, s.y);
                ctx.lineTo(s.x + flareLen, s.y);
                ctx.moveTo(s.x, s.y - flareLen);
                ctx.lineTo(s.x, s.y + flareLen);
                ctx.strokeStyle = 'rgba(' + s.color + ', ' + (s.alpha * 0.6) + ')';
                ctx.lineWidth = 1;
                ctx.stroke();
            }
        }

        // 绘制流星
        for (var m = shootingStars.length - 1; m >= 0; m--) {
            var st = shootingStars[m];
            var tailX = st.x - Math.cos(st.angle) * st.len;
            var tailY = st.y - Math.sin(st.angle) * st.len;

            var grad = ctx.createLinearGradient(tailX, tailY, st.x, st.y);
            grad.addColorStop(0, 'rgba(147, 197, 253, 0)');
            grad.addColorStop(1, 'rgba(255, 255, 255, ' + st.alpha + ')');

            ctx.beginPath();
            ctx.moveTo(tailX, tailY);
            ctx.lineTo(st.x, st.y);
            ctx.strokeStyle = grad;
            ctx.lineWidth = 1.5;
            ctx.stroke();

            st.x += Math.cos(st.angle) * st.speed;
            st.y += Math.sin(st.angle) * st.speed;
            st.alpha -= 0.015;

            if (st.alpha <= 0 || st.x > w + 100 || st.y > h + 100) {
                shootingStars.splice(m, 1);
            }
        }

        if (window.requestAnimationFrame) {
            requestAnimationFrame(render);
        } else {
            setTimeout(render, 30);
        }
    }
    render();
})();

// 2. 自定义 Tooltip 气泡 - 绝对约束在窗口内部
(function initTooltip() {
    var tip = document.getElementById('custom-tooltip');
    if (!tip) return;

    function getTipTarget(el) {
        while (el && el !== document.body) {
            if (el.getAttribute && el.getAttribute('data-tip')) return el;
            el = el.parentNode;
        }
        return null;
    }

    function positionTip(e) {
        var pad = 8;
        var tipW = tip.offsetWidth || 180;
        var tipH = tip.offsetHeight || 36;
        var winW = window.innerWidth || document.documentElement.clientWidth || 630;
        var winH = window.innerHeight || document.documentElement.clientHeight || 515;

        var x = e.clientX + 12;
        var y = e.clientY + 14;

        if (x + tipW > winW - pad) {
            x = e.clientX - tipW - 10;
            if (x < pad) x = winW - tipW - pad;
        }
        if (x < pad) x = pad;

        if (y + tipH > winH - pad) {
            y = e.clientY - tipH - 10;
        }
        if (y < pad) y = pad;

        tip.style.left = x + 'px';
        tip.style.top = y + 'px';
    }

    document.onmouseover = function(e) {
        e = e || window.event;
        var t = getTipTarget(e.target || e.srcElement);
        if (t) {
            tip.innerText = t.getAttribute('data-tip');
            tip.style.display = 'block';
            positionTip(e);
        }
    };

    document.onmousemove = function(e) {
        e = e || window.event;
        if (tip.style.display === 'block') {
            positionTip(e);
        }
    };

    document.onmouseout = function(e) {
        e = e || window.event;
        var t = getTipTarget(e.target || e.srcElement);
        if (t) {
            tip.style.display = 'none';
        }
    };
})();

// 3. 业务逻辑与 JS Bridge（严格 try-catch，禁止读取 COM 方法属性）
var installsData = [];
var curSelected = 0;
var isBusyNow = false;

document.getElementById('drag-region').onmousedown = function() {
    try { window.external.DragWindow(); } catch(e) {}
};
document.getElementById('header-bar').onmousedown = function(e) {
    e = e || window.event;
    var target = e.target || e.srcElement;
    var tag = (target.tagName || '').toUpperCase();
    if (tag === 'BUTTON' || (target.className && target.className.indexOf('win-btn') >= 0)) return;
    try { window.external.DragWindow(); } catch(e) {}
};

document.getElementById('btn-min').onclick = function() {
    try { window.external.Minimize(); } catch(e) {}
};
document.getElementById('btn-close').onclick = function() {
    try { window.external.Close(); } catch(e) {}
};
document.getElementById('btn-about').onclick = function() {
    try { window.external.OpenSite(); } catch(e) {}
};

document.getElementById('btn-install').onclick = function() {
    if (isBusyNow) return;
    try { window.external.Install(curSelected); } catch(e) {}
};
document.getElementById('btn-uninstall').onclick = function() {
    if (isBusyNow) return;
    try { window.external.Uninstall(curSelected); } catch(e) {}
};
document.getElementById('btn-repair').onclick = function() {
    if (isBusyNow) return;
    try { window.external.Repair(curSelected); } catch(e) {}
};
document.getElementById('btn-refresh').onclick = function() {
    if (isBusyNow) return;
    try { window.external.Refresh(); } catch(e) {}
};
document.getElementById('btn-dir').onclick = function() {
    if (isBusyNow) return;
    try { window.external.OpenDir(curSelected); } catch(e) {}
};
document.getElementById('btn-launch').onclick = function() {
    if (isBusyNow) return;
    try { window.external.Launch(curSelected); } catch(e) {}
};
document.getElementById('update-alert').onclick = function() {
    if (isBusyNow) return;
    try { window.external.Install(curSelected); } catch(e) {}
};

// 公告滚动逻辑（支持悬停暂停）
var marqueeX = 0;
var marqueeTimer = null;
var isNoticeHovered = false;

function setNotice(text) {
    var el = document.getElementById('notice-text');
    var clip = document.getElementById('notice-clip');
    if (!el || !clip) return;
    el.innerText = text + '          ' + text + '          ';
    marqueeX = clip.offsetWidth;
    el.style.left = marqueeX + 'px';
    if (!marqueeTimer) {
        marqueeTimer = setInterval(function() {
            if (!el || !clip || isNoticeHovered) return;
            marqueeX -= 1;
            if (marqueeX + el.offsetWidth < clip.offsetWidth) {
                marqueeX = 0;
            }
            el.style.left = marqueeX + 'px';
        }, 30);
    }
}

var nb = document.getElementById('notice-bar');
if (nb) {
    nb.onmouseenter = function() { isNoticeHovered = true; };
    nb.onmouseleave = function() { isNoticeHovered = false; };
    // 兼容 IE
    nb.onmouseover = function() { isNoticeHovered = true; };
    nb.onmouseout = function(e) {
        e = e || window.event;
        var toEl = e.relatedTarget || e.toElement;
        if (!nb.contains(toEl)) isNoticeHovered = false;
    };
}

// 状态与更新渲染
function renderState(jsonStr, selIndex, statusText, updateHint, hasUpdate, isBusy) {
    try {
        installsData = (typeof jsonStr === 'string') ? eval('(' + jsonStr + ')') : jsonStr;
    } catch(e) {
        installsData = [];
    }
    curSelected = selIndex;
    isBusyNow = (isBusy === 1);

    var listEl = document.getElementById('version-list');
    listEl.innerHTML = '';
    for (var i = 0; i < installsData.length; i++) {
        var item = installsData[i];
        var div = document.createElement('div');
        div.className = 'version-item' + (i === curSelected ? ' active' : '');
        div.setAttribute('data-index', i);

        var nameSpan = document.createElement('span');
        nameSpan.className = 'ver-name';
        nameSpan.innerText = item.name;
        div.appendChild(nameSpan);

        var isInst = item.installed;
        div.className += isInst ? ' item-installed' : ' item-uninstalled';

        var badge = document.createElement('span');
        badge.className = 'badge';
        if (isInst) {
            if (item.hasUpdate) {
                badge.className += ' update';
                badge.innerText = '有更新';
            } else {
                badge.className += ' installed';
                badge.innerText = '已安装';
            }
        } else {
            badge.className += ' uninstalled';
            badge.innerText = '未安装';
        }
        div.appendChild(badge);

        div.onclick = (function(idx) {
            return function() {
                if (isBusyNow) return;
                try { window.external.SelectVersion(idx); } catch(e) {}
            };
        })(i);

        listEl.appendChild(div);
    }

    var alertEl = document.getElementById('update-alert');
    if (updateHint && updateHint.length > 0) {
        alertEl.innerText = updateHint;
        alertEl.style.display = 'block';
    } else {
        alertEl.style.display = 'none';
    }

    var btnInstall = document.getElementById('btn-install');
    btnInstall.innerText = (hasUpdate === 1) ? '更 新' : '安 装';

    var allBtns = ['btn-install', 'btn-uninstall', 'btn-repair', 'btn-refresh', 'btn-dir', 'btn-launch', 'btn-about'];
    for (var b = 0; b < allBtns.length; b++) {
        var btn = document.getElementById(allBtns[b]);
        if (btn) btn.disabled = isBusyNow;
    }

    if (statusText) {
        document.getElementById('status-text').innerText = statusText;
    }
}

function updateStatus(msg, progress) {
    if (msg) document.getElementById('status-text').innerText = msg;
    if (typeof progress === 'number') {
        document.getElementById('progress-bar').style.width = Math.max(0, Math.min(100, progress)) + '%';
    }
}
</script>
</body>
</html>";

        // =======================================================
        // 核心安装逻辑与 API 交互
        // =======================================================
        public void RefreshAll()
        {
            // Runs the scan first and the update check second, because `BeginCheckUpdates` reads
            // `Selected()` from the freshly built list.
            RefreshVersions();
            BeginCheckUpdates();
        }

        private void RefreshVersions()
        {
            // The registry and folder scan runs synchronously on the caller's thread, which is the
            // UI thread for every caller in this file.
            installs = DiscoverSketchUp();
            // Keeps the selection inside the new list. Example: index 3 with two installs becomes
            // 1. With an empty list it becomes 0, and `Selected()` then returns null because 0 is
            // not below a count of 0.
            if (selectedIndex >= installs.Count) selectedIndex = Math.Max(0, installs.Count - 1);
            PushStateToJs();
        }

        /// <summary>
        /// Called for clicks on the page's version rows. Out-of-range indices and clicks while busy
        /// are ignored.
        /// </summary>
        public void OnSelectVersion(int idx)
        {
            if (busy) return;
            if (idx >= 0 && idx < installs.Count)
            {
                selectedIndex = idx;
                // Cleared before the push so the new row never shows the previous row's "update"
                // badge while its own check is still running.
                hasUpdate = false;
                PushStateToJs();
                BeginCheckUpdates();
            }
        }

        /// <summary>
        /// Returns null instead of throwing, and every action handler turns that null into a
        /// "please choose a version" message.
        /// </summary>
        private SketchUpInstall Selected()
        {
            if (selectedIndex < 0 || selectedIndex >= installs.Count) return null;
            return installs[selectedIndex];
        }

        /// <summary>
        /// Serializes `installs` into a JSON array of name, year, installed and hasUpdate objects
        /// by hand, derives the status line and update hint, and calls the page's `renderState`.
        /// The page evaluates the string, so names must pass through `EscapeJs`.
        /// </summary>
        private void PushStateToJs()
        {
            // Before the document has loaded there is nothing to render into, and the call quietly
            // does nothing.
            if (webBrowser == null || webBrowser.Document == null) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < installs.Count; i++)
            {
                if (i > 0) sb.Append(",");
                SketchUpInstall it = installs[i];
                bool pluginInstalled = it.IsPluginInstalled();
                // Only the selected row can carry the update badge, because `hasUpdate` describes
                // only the current selection.
                bool itHasUpdate = (i == selectedIndex) && hasUpdate;
                sb.Append("{");
                // The name is quoted and escaped; the year is an integer and is written bare.
                sb.AppendFormat("\"name\":\"{0}\",", EscapeJs(it.VersionName));
                sb.AppendFormat("\"year\":{0},", it.Year);
                sb.AppendFormat("\"installed\":{0},", pluginInstalled ? "true" : "false");
                sb.AppendFormat("\"hasUpdate\":{0}", itHasUpdate ? "true" : "false");
                sb.Append("}");
            }
            sb.Append("]");

            string statusText = "";
            SketchUpInstall cur = Selected();
            // Picks the status line by priority: no SketchUp found, then plugin missing on the
            // selection, then an update with a known remote version, then a plain installed
            // summary.
            if (installs.Count == 0)
                statusText = "未检测到已安装的草图大师，请先安装草图大师！";
            else if (cur != null)
            {
                if (!cur.IsPluginInstalled())
                    statusText = cur.VersionName + " 未安装插件（可拖入 .rbz / .zip 安装）";
                else if (hasUpdate && !string.IsNullOrEmpty(remoteVersion))
                    statusText = cur.VersionName + " 发现更新（最新版本 " + remoteVersion + "）";
                else
                    statusText = cur.VersionName + " 已安装 · 检测到 " + installs.Count + " 个版本";
            }
            else
            {
                statusText = "就绪";
            }

            string updateHint = "";
            // Example: with `remoteVersion` "2.3.1" the hint reads like "SketchUp 2023 发现更新：最新
            // 2.3.1  ·  点击「更新」升级". An empty hint makes the page hide the alert row.
            if (hasUpdate && cur != null)
            {
                string remotePart = string.IsNullOrEmpty(remoteVersion) ? "" : ("最新 " + remoteVersion + "  ·  ");
                updateHint = cur.VersionName + " 发现更新：" + remotePart + "点击「更新」升级";
            }

            try
            {
                // The argument order must match the page's `renderState(jsonStr, selIndex,
                // statusText, updateHint, hasUpdate, isBusy)`. Booleans are sent as 1 or 0 because
                // the page compares them with `=== 1`.
                webBrowser.Document.InvokeScript("renderState", new object[] { sb.ToString(), selectedIndex, statusText, updateHint, hasUpdate ? 1 : 0, busy ? 1 : 0 });
            }
            catch { }
        }

        /// <summary>
        /// Fetches the notice text on a pool thread and hands it to the page's scrolling banner.
        /// Network or decoding failures become an empty notice, which is then shown as the "暂无更新公告"
        /// fallback.
        /// </summary>
        private void BeginLoadNotice()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string notice = "";
                try { notice = NormalizeNotice(FetchText(NoticeUrl)); }
                catch { notice = ""; }
                InvokeAction(delegate
                {
                    // Flattens the text to one line for the marquee. Example: "a\r\nb" becomes "a
                    // \nb" and then "a   |  b"; only the two ends are trimmed.
                    noticeFullText = string.IsNullOrEmpty(notice) ? "暂无更新公告" : notice.Replace("\r", " ").Replace("\n", "  |  ").Trim();
                    try
                    {
                        if (webBrowser != null && webBrowser.Document != null) webBrowser.Document.InvokeScript("setNotice", new object[] { noticeFullText });
                    }
                    catch { }
                });
            });
        }

        /// <summary>
        /// Compares the server version with the highest locally stamped version of the selected
        /// install. The network and file reads run on a pool thread, and the result is applied on
        /// the UI thread only if no newer check has started and the selection still points at the
        /// same year.
        /// </summary>
        private void BeginCheckUpdates()
        {
            SketchUpInstall item = Selected();
            // The counter goes up before the early exit as well, so a check still in flight for
            // the previous selection is invalidated even when the new selection has no plugin.
            int token = Interlocked.Increment(ref updateCheckToken);
            if (item == null || !item.IsPluginInstalled())
            {
                hasUpdate = false;
                remoteVersion = "";
                PushStateToJs();
                return;
            }

            // The worker reads a copy taken now, so it is unaffected if `installs` is replaced by
            // a refresh while it runs.
            SketchUpInstall snapshot = CloneInstall(item);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string remoteVer = "", localVer = "";
                bool update = false;
                try
                {
                    // A failed fetch leaves `remoteVer` empty, so no update is reported.
                    try { remoteVer = NormalizeVersion(FetchText(VersionUrl)); }
                    catch { }
                    localVer = ReadLocalVersion(snapshot);
                    // Both versions must be known. Example: remote "2.4" against local "2.3.9"
                    // gives true, while either side empty keeps `update` false.
                    if (!string.IsNullOrEmpty(remoteVer) && !string.IsNullOrEmpty(localVer))
                        update = VersionNewer(remoteVer, localVer);
                }
                catch { }

                // Skips posting at all when a newer check already started. The same test runs
                // again on the UI thread, because another check can begin between the two.
                if (token != updateCheckToken) return;

                InvokeAction(delegate
                {
                    if (token != updateCheckToken) return;
                    SketchUpInstall cur = Selected();
                    // The list may have been rebuilt since the snapshot, so the year is compared
                    // to be sure the result still belongs to the selected install.
                    if (cur == null || cur.Year != snapshot.Year) return;
                    remoteVersion = remoteVer ?? "";
                    hasUpdate = update;
                    PushStateToJs();
                    // While busy, the status line is left alone so that download and install
                    // progress messages are not overwritten.
                    if (!busy)
                    {
                        string statusNow;
                        // Four outcomes: an update, already up to date when both versions are
                        // known, only the server version known, or neither known, which falls back
                        // to a count of detected versions.
                        if (update) statusNow = cur.VersionName + " 发现更新（本地 " + localVer + " → 最新 " + remoteVer + "）";
                        else if (!string.IsNullOrEmpty(localVer) && !string.IsNullOrEmpty(remoteVer)) statusNow = cur.VersionName + " 已是最新（" + localVer + "）";
                        else if (!string.IsNullOrEmpty(remoteVer)) statusNow = cur.VersionName + " 已安装 · 服务器版本 " + remoteVer;
                        else statusNow = "检测到 " + installs.Count + " 个草图大师版本（可拖入 .rbz / .zip 安装）";
                        SetStatusJs(statusNow, 0);
                    }
                });
            });
        }

        /// <summary>
        /// Forwards to the page's `updateStatus`. The page clamps the progress to 0–100 and keeps
        /// the current text when `msg` is empty. Calls made before the page loads are lost.
        /// </summary>
        public void SetStatusJs(string msg, int progress)
        {
            try
            {
                if (webBrowser != null && webBrowser.Document != null) webBrowser.Document.InvokeScript("updateStatus", new object[] { msg, progress });
            }
            catch { }
        }

        /// <summary>
        /// Pushes state first so the page disables or enables its buttons in the same step; a null
        /// or empty status leaves the status line unchanged.
        /// </summary>
        private void SetBusy(bool isBusy, string status)
        {
            busy = isBusy;
            PushStateToJs();
            if (!string.IsNullOrEmpty(status)) SetStatusJs(status, 0);
        }

        public void OpenOfficialSite()
        {
            try
            {
                // `UseShellExecute` lets the shell open the URL in the default browser. If this
                // throws, the plain string overload is tried once more before a warning is shown.
                Process.Start(new ProcessStartInfo { FileName = SiteUrl, UseShellExecute = true });
            }
            catch
            {
                try { Process.Start(SiteUrl); }
                catch (Exception ex) { MessageBox.Show("无法打开主页：\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// A valid index from the page also becomes the new selection; an invalid index keeps the
        /// current one.
        /// </summary>
        public void OnLaunch(int idx)
        {
            if (idx >= 0 && idx < installs.Count) selectedIndex = idx;
            SketchUpInstall item = Selected();
            if (item == null)
            {
                MessageBox.Show("请选择要操作的草图版本！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(item.ExePath) || !File.Exists(item.ExePath))
            {
                MessageBox.Show("未检测到草图大师程序，请手动运行！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // The working directory is the executable's folder, so SketchUp starts as if
                // launched from its own install directory.
                Process.Start(new ProcessStartInfo { FileName = item.ExePath, WorkingDirectory = Path.GetDirectoryName(item.ExePath) });
                SetStatusJs("已启动 " + item.VersionName, 0);
            }
            catch (Exception ex) { MessageBox.Show("启动失败：" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        public void OnOpenPluginsDir(int idx)
        {
            if (idx >= 0 && idx < installs.Count) selectedIndex = idx;
            SketchUpInstall item = Selected();
            if (item == null)
            {
                MessageBox.Show("请选择要操作的草图版本！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string dir = item.PrimaryPluginsDir;
            if (string.IsNullOrEmpty(dir)) { MessageBox.Show("路径失败，路径可能不存在！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            try
            {
                // Creates the directory first, so Explorer opens an empty folder instead of
                // failing when no plugin has ever been installed for this version.
                Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", dir);
                SetStatusJs("已打开插件目录：" + dir, 0);
            }
            catch (Exception ex) { MessageBox.Show("打开目录失败：" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Checks that a version is selected, that SketchUp is not running and that a plugins path
        /// exists, then hands off to `StartDownloadInstall` with the marker requirement and version
        /// stamping turned on.
        /// </summary>
        public void OnInstallPlugin(int idx)
        {
            if (busy) return;
            if (idx >= 0 && idx < installs.Count) selectedIndex = idx;
            SketchUpInstall item = Selected();
            if (item == null) { MessageBox.Show("请选择要操作的草图版本！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (IsSketchUpRunning()) { MessageBox.Show("检测到草图大师正在运行，请先退出草图大师后再点此按钮！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Asks for an overwrite confirmation only when the plugin is present and no update is
            // flagged; when an update is flagged, the click is treated as the upgrade itself.
            if (item.IsPluginInstalled() && !hasUpdate)
            {
                if (MessageBox.Show("检测到当前版本已安装Toy参数柜体工具，需要覆盖安装吗？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            string targetPlugins = item.PrimaryPluginsDir;
            if (string.IsNullOrEmpty(targetPlugins)) { MessageBox.Show("路径失败，路径可能不存在！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            StartDownloadInstall(DownloadUrl, targetPlugins, "Toy参数柜体工具安装成功！", PluginMarker, true);
        }

        /// <summary>
        /// Scans for fgloader folders on a pool thread while busy. It then clears busy, asks the
        /// user in `ConfirmAndCleanFgloader` whether to recycle them, and if confirmed downloads
        /// the repair package with no marker check and no version stamp.
        /// </summary>
        public void OnRepairFgloader(int idx)
        {
            if (busy) return;
            if (idx >= 0 && idx < installs.Count) selectedIndex = idx;
            SketchUpInstall item = Selected();
            if (item == null) { MessageBox.Show("请选择要操作的草图版本！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (IsSketchUpRunning()) { MessageBox.Show("检测到草图大师正在运行，请先退出草图大师后再点此按钮！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The target path is read on the UI thread before the worker starts, and the delegates
            // below capture it.
            string target = item.PrimaryPluginsDir;
            if (string.IsNullOrEmpty(target)) { MessageBox.Show("路径失败，路径可能不存在！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            SetBusy(true, "正在检测 " + item.VersionName + " 下的 fgloader…");
            // The recursive folder search on the worker reads this copy, not the live list item.
            SketchUpInstall snapshot = CloneInstall(item);
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<string> found;
                try
                {
                    found = FindFgloaderFolders(snapshot);
                }
                catch (Exception ex)
                {
                    InvokeAction(delegate
                    {
                        SetBusy(false, "检测未完成");
                        MessageBox.Show("检测 fgloader 失败：" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                    return;
                }
                InvokeAction(delegate
                {
                    // Busy is cleared before the dialogs because `StartDownloadInstall` sets it
                    // again; the dialogs are modal, so no other action can start in between.
                    SetBusy(false, "就绪");
                    if (!ConfirmAndCleanFgloader(snapshot, found)) return;
                    StartDownloadInstall(FgloaderUrl, target, "修复环境安装成功！", null, false);
                });
            });
        }

        /// <summary>
        /// Runs entirely on the UI thread. It removes the plugin from both the user and the common
        /// Plugins directory and reports full success, partial success or failure depending on what
        /// was removed and what threw.
        /// </summary>
        public void OnUninstall(int idx)
        {
            if (busy) return;
            if (idx >= 0 && idx < installs.Count) selectedIndex = idx;
            SketchUpInstall item = Selected();
            if (item == null) { MessageBox.Show("请选择要操作的草图版本！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (IsSketchUpRunning()) { MessageBox.Show("为保证卸载成功，请先退出草图大师！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!item.IsPluginInstalled()) { MessageBox.Show("当前版本未安装Toy参数柜体工具。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show("确认卸载Toy参数柜体工具吗？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            bool any = false;
            List<string> errors = new List<string>();
            string[] dirs = new string[] { item.PluginsUser, item.PluginsCommon };
            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir)) continue;
                // An access-denied error records only the path. Any other exception records the
                // path with its message and moves on to the next directory.
                try { if (UninstallPlugin(dir)) any = true; }
                catch (UnauthorizedAccessException) { errors.Add(dir); }
                catch (Exception ex) { errors.Add(dir + ": " + ex.Message); }
            }
            // The list is refreshed before the message box, so the row behind the dialog already
            // shows the new state.
            RefreshVersions();
            BeginCheckUpdates();
            if (any && errors.Count == 0) MessageBox.Show("卸载成功！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (any) MessageBox.Show("部分目录卸载成功，但以下路径失败：\n" + string.Join("\n", errors.ToArray()), AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else MessageBox.Show("卸载失败，请尝试以管理员身份运行本程序！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Full download-and-install pipeline on a pool thread: optionally fetch the remote
        /// version, download to a unique temp file with progress, extract into `targetPlugins`,
        /// optionally stamp the version, then clear busy, refresh and report. Every path clears
        /// busy through one of the catch blocks, and the temp file is deleted in `finally`.
        /// </summary>
        private void StartDownloadInstall(string url, string targetPlugins, string okMsg, string requiredMarker, bool isPlugin)
        {
            SetBusy(true, "正在下载。。。");
            SetStatusJs("正在下载文件，请等待操作完成！ 0%", 0);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string tmp = null;
                try
                {
                    string remoteVer = "";
                    // For the plugin, the server version is read before downloading, so the stamp
                    // records the version that was on offer at install time.
                    if (isPlugin)
                    {
                        try { remoteVer = NormalizeVersion(FetchText(VersionUrl)); }
                        catch { }
                    }
                    // A GUID file name keeps concurrent or leftover downloads from colliding in
                    // the temp folder.
                    tmp = Path.Combine(Path.GetTempPath(), "toy_" + Guid.NewGuid().ToString("N") + ".rbz");
                    // The callback runs on the worker for every chunk read; each call posts one UI
                    // update.
                    DownloadFile(url, tmp, delegate(long done, long total)
                    {
                        InvokeAction(delegate
                        {
                            if (total > 0)
                            {
                                // The percentage is computed in long arithmetic, so large files
                                // cannot overflow, and it stays at 99 until extraction finishes.
                                // Example: 524,288 of 2,097,152 bytes gives 25.
                                int p = (int)Math.Min(99, (done * 100) / total);
                                SetStatusJs("正在下载文件，请等待操作完成！ " + p + "%", p);
                            }
                            else
                            {
                                // When the server sends no length, `total` is -1, so the bar sits
                                // at 50 and the text shows the amount received. Example: 3,145,728
                                // bytes shows "3.0 MB".
                                SetStatusJs(String.Format("正在下载。。。 {0:0.0} MB", done / 1048576.0), 50);
                            }
                        });
                    });
                    InvokeAction(delegate { SetStatusJs("开始安装。。。", 99); });
                    ExtractRbz(tmp, targetPlugins, requiredMarker);
                    if (isPlugin)
                    {
                        // When the server version could not be fetched, the version is read from
                        // the marker file that was just extracted.
                        if (string.IsNullOrEmpty(remoteVer))
                            remoteVer = ExtractVersionFromFile(Path.Combine(targetPlugins, PluginMarker));
                        WriteVersionStamp(targetPlugins, remoteVer);
                    }
                    InvokeAction(delegate
                    {
                        SetStatusJs("安装成功！", 100);
                        SetBusy(false, "就绪");
                        RefreshVersions();
                        BeginCheckUpdates();
                        MessageBox.Show(okMsg + "\n\n安装目录：\n" + targetPlugins, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                }
                catch (UnauthorizedAccessException)
                {
                    InvokeAction(delegate
                    {
                        SetStatusJs("写入文件失败，请尝试以管理员身份运行！", 0);
                        SetBusy(false, "安装未完成");
                        MessageBox.Show("写入文件失败，请尝试以管理员身份运行本程序！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
                catch (Exception ex)
                {
                    InvokeAction(delegate
                    {
                        SetStatusJs("安装失败", 0);
                        SetBusy(false, "安装未完成");
                        MessageBox.Show("安装失败：" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
                finally
                {
                    // Cleanup is best effort; a temp file that is locked or already gone is
                    // ignored.
                    try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            });
        }

        /// <summary>
        /// Returns true when the repair download should go ahead. With nothing found it only asks
        /// whether to download anyway; otherwise it lists the folders, recycles each one and, if
        /// any fail, asks whether to continue despite the failures.
        /// </summary>
        private bool ConfirmAndCleanFgloader(SketchUpInstall item, List<string> found)
        {
            if (found == null) found = new List<string>();
            if (found.Count == 0)
            {
                return MessageBox.Show("在 " + item.VersionName + " 下未检测到 fgloader 文件夹。\n\n是否直接从服务器下载安装修复环境？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
            StringBuilder sbPaths = new StringBuilder();
            // At most eight paths are listed. Example: 11 found shows 8 lines plus "… 另有 3 个".
            int limit = Math.Min(found.Count, 8);
            for (int i = 0; i < limit; i++)
            {
                sbPaths.AppendLine(found[i]);
            }
            if (found.Count > limit)
                sbPaths.AppendLine("… 另有 " + (found.Count - limit) + " 个");
            string msg = "在 " + item.VersionName + " 下检测到 " + found.Count + " 个 fgloader 文件夹：\n\n" + sbPaths.ToString() + "\n是否将上述文件夹（含内部文件）全部移入回收站，并从服务器重新安装修复环境？";
            if (MessageBox.Show(msg, AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;
            List<string> errors = new List<string>();
            int removed = 0;
            foreach (string dir in found)
            {
                try
                {
                    // A folder that vanished since the scan is skipped and not counted as removed.
                    if (!Directory.Exists(dir)) continue;
                    MoveDirectoryToRecycleBin(dir);
                    removed++;
                }
                catch (Exception ex) { errors.Add(dir + "：" + ex.Message); }
            }
            if (errors.Count > 0)
            {
                if (MessageBox.Show("已移入回收站 " + removed + " 个，失败 " + errors.Count + " 个：\n" + string.Join("\n", errors.ToArray()) + "\n\n是否仍继续从服务器安装修复环境？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return false;
            }
            else
            {
                SetStatusJs("已将 " + removed + " 个 fgloader 移入回收站，开始下载安装…", 0);
            }
            return true;
        }

        /// <summary>
        /// Wires drop handling on the form and, recursively, on every child control. The WebBrowser
        /// gets a `Navigating` handler instead, because a file dropped onto the page shows up as a
        /// navigation to that file. Removing each handler before adding it keeps a repeated call
        /// from subscribing twice.
        /// </summary>
        private void EnableDragDrop(Control root)
        {
            WebBrowser browser = root as WebBrowser;
            if (browser != null)
            {
                browser.Navigating -= OnBrowserNavigating;
                browser.Navigating += OnBrowserNavigating;
                return;
            }
            root.AllowDrop = true;
            root.DragEnter -= OnFormDragEnter;
            root.DragDrop -= OnFormDragDrop;
            root.DragEnter += OnFormDragEnter;
            root.DragDrop += OnFormDragDrop;
            foreach (Control child in root.Controls) EnableDragDrop(child);
        }

        private void OnFormDragEnter(object sender, DragEventArgs e)
        {
            // While busy, every drop is refused with `None`, so the cursor shows no drop is
            // possible.
            if (busy) { e.Effect = DragDropEffects.None; return; }
            // Offers Copy only when at least one dropped file is an existing .rbz or .zip.
            e.Effect = GetInstallableDropFiles(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnFormDragDrop(object sender, DragEventArgs e)
        {
            if (busy) return;
            List<string> files = GetInstallableDropFiles(e);
            if (files.Count == 0) return;
            // Only the filtered packages are installed; other dropped files are ignored without
            // comment.
            InstallDroppedPackages(files);
        }

        private void OnBrowserNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // 页面上拖入的文件会让浏览器导航到该文件：取消导航，按拖入安装处理
            if (e.Url == null || e.Url.ToString() == "about:blank") return;
            // Every other navigation is cancelled, including links on the page. Only a local file
            // path to a package continues to installation.
            e.Cancel = true;
            if (busy || !e.Url.IsFile || !IsInstallablePackage(e.Url.LocalPath)) return;
            InstallDroppedPackages(new List<string> { e.Url.LocalPath });
        }

        /// <summary>
        /// Returns an empty list for drops that carry no file list. Example: dropping a.rbz, b.txt
        /// and a folder yields only a.rbz.
        /// </summary>
        private static List<string> GetInstallableDropFiles(DragEventArgs e)
        {
            List<string> result = new List<string>();
            if (e == null || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return result;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null) return result;
            foreach (string p in paths)
            {
                if (IsInstallablePackage(p)) result.Add(p);
            }
            return result;
        }

        private static bool IsInstallablePackage(string path)
        {
            // Directories and missing paths fail the existence check. The extension test is
            // case-insensitive, so "X.RBZ" is accepted.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".rbz" || ext == ".zip";
        }

        /// <summary>
        /// Installs each dropped package into the selected version's primary Plugins folder on a
        /// pool thread. Failures are collected per file so one bad archive does not stop the rest,
        /// and a single summary is shown at the end.
        /// </summary>
        private void InstallDroppedPackages(List<string> files)
        {
            SketchUpInstall item = Selected();
            if (item == null) { MessageBox.Show("请选择要安装到的草图版本！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (IsSketchUpRunning()) { MessageBox.Show("检测到草图大师正在运行，请先退出草图大师后再拖入安装！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string target = item.PrimaryPluginsDir;
            if (string.IsNullOrEmpty(target)) { MessageBox.Show("路径失败，路径可能不存在！", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            SetBusy(true, "正在安装拖入的插件包。。。");
            SetStatusJs("正在安装拖入的插件包。。。", 0);
            ThreadPool.QueueUserWorkItem(delegate
            {
                int ok = 0;
                List<string> errors = new List<string>();
                try
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        string path = files[i];
                        string name = Path.GetFileName(path);
                        // The bar shows the share of files already finished. Example: with 4
                        // files, the third file (i = 2) shows 50%.
                        int pct = Math.Min(99, (i * 100) / Math.Max(1, files.Count));
                        InvokeAction(delegate { SetStatusJs("正在安装 " + name + "。。。", pct); });
                        try
                        {
                            // No marker is required here, so every top-level entry of the archive
                            // is copied into Plugins as it is.
                            ExtractRbz(path, target, null);
                            // `GetEntry` matches the full entry name, so only a marker at the
                            // archive root triggers version stamping.
                            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(path))
                                if (zip.GetEntry(PluginMarker) != null) StampAfterLocalInstall(target);
                            ok++;
                        }
                        catch (Exception ex) { errors.Add(name + "：" + ex.Message); }
                    }
                    InvokeAction(delegate
                    {
                        SetStatusJs("拖入安装完成", 100);
                        SetBusy(false, "拖入安装完成");
                        RefreshVersions();
                        BeginCheckUpdates();
                        string msg = "成功安装 " + ok + " 个插件包到 " + item.VersionName + "。";
                        if (errors.Count > 0) msg += "\n\n失败：\n" + string.Join("\n", errors.ToArray());
                        MessageBox.Show(msg, AppTitle, MessageBoxButtons.OK, errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    });
                }
                catch (Exception ex)
                {
                    InvokeAction(delegate
                    {
                        SetBusy(false, "拖入安装未完成");
                        SetStatusJs("拖入安装失败", 0);
                        MessageBox.Show("安装失败：\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            });
        }

        /// <summary>
        /// Collects search roots from the install's plugin and config directories and the parents
        /// of both plugin directories, removing duplicates case-insensitively after normalizing the
        /// paths. It then lists every folder named fgloader beneath them, sorted and reduced to the
        /// outermost matches.
        /// </summary>
        private static List<string> FindFgloaderFolders(SketchUpInstall item)
        {
            List<string> roots = new List<string>();
            HashSet<string> rootSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Action<string> addRoot = delegate(string path)
            {
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
                string full = Path.GetFullPath(path);
                if (rootSet.Add(full)) roots.Add(full);
            };

            addRoot(item.PluginsUser);
            addRoot(item.PluginsCommon);
            addRoot(item.ConfigUser);
            addRoot(item.ConfigCommon);

            if (!string.IsNullOrEmpty(item.PluginsUser))
                addRoot(Path.GetDirectoryName(item.PluginsUser));
            if (!string.IsNullOrEmpty(item.PluginsCommon))
                addRoot(Path.GetDirectoryName(item.PluginsCommon));

            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> list = new List<string>();
            foreach (string root in roots)
            {
                try
                {
                    // An exception anywhere during the recursive enumeration of a root, such as an
                    // inaccessible subfolder, drops every result from that root.
                    foreach (string dir in Directory.GetDirectories(root, "fgloader", SearchOption.AllDirectories))
                    {
                        string full = Path.GetFullPath(dir);
                        // Roots overlap (a plugins folder lies inside a config folder), so found
                        // paths are deduplicated as well.
                        if (found.Add(full)) list.Add(full);
                    }
                }
                catch { }
            }
            // Sorting places a parent before anything inside it, because it is a prefix of those
            // paths; the filter below depends on that order.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            List<string> filtered = new List<string>();
            foreach (string d in list)
            {
                bool nested = false;
                foreach (string fDir in filtered)
                {
                    // A folder inside an already kept one is dropped, since recycling the parent
                    // removes it too. The trailing separator keeps C:\a\fgloaderX\fgloader from
                    // being treated as inside C:\a\fgloader.
                    if (d.StartsWith(fDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) { nested = true; break; }
                }
                if (!nested) filtered.Add(d);
            }
            return filtered;
        }

        /// <summary>
        /// Sends one directory to the Recycle Bin through the shell. A missing path returns
        /// silently; a shell error, an aborted operation or a directory still present afterwards
        /// all throw `IOException`.
        /// </summary>
        private static void MoveDirectoryToRecycleBin(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            string p = Path.GetFullPath(path);
            // The shell expects `pFrom` as a list ended by two null characters; adding them makes
            // the single path a correctly terminated one-item list.
            if (!p.EndsWith("\0\0", StringComparison.Ordinal)) p += "\0\0";
            SHFILEOPSTRUCT fileOp = new SHFILEOPSTRUCT
            {
                hwnd = IntPtr.Zero,
                wFunc = FO_DELETE,
                pFrom = p,
                pTo = null,
                fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT),
                fAnyOperationsAborted = false,
                hNameMappings = IntPtr.Zero,
                lpszProgressTitle = null
            };
            // A zero handle gives the operation no owner window; with the silent flags set, no UI
            // appears.
            int rc = SHFileOperation(ref fileOp);
            if (rc != 0 || fileOp.fAnyOperationsAborted)
                throw new IOException("移入回收站失败，错误码 " + rc);
            // Checked separately because the call can report success while the folder is locked
            // and stays in place.
            if (Directory.Exists(path))
                throw new IOException("移入回收站后目录仍存在，可能被占用");
        }

        /// <summary>
        /// Returns true if any process named "SketchUp" exists. If process enumeration itself
        /// throws, it reports false.
        /// </summary>
        private static bool IsSketchUpRunning()
        {
            try
            {
                Process[] ps = Process.GetProcessesByName("SketchUp");
                foreach (Process p in ps)
                {
                    try { p.Dispose(); } catch { }
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes the marker file and the plugin folder (with the stamp inside it) from one
        /// Plugins directory, then tries to delete the root-level stamp. It returns true if the
        /// marker or the folder existed; exceptions from those two deletions reach `OnUninstall`.
        /// </summary>
        private static bool UninstallPlugin(string pluginsDir)
        {
            bool any = false;
            string markerFile = Path.Combine(pluginsDir, PluginMarker);
            string pluginFolder = Path.Combine(pluginsDir, PluginFolder);
            string stampFile = Path.Combine(pluginsDir, "toy_toy_version.txt");
            if (File.Exists(markerFile)) { File.Delete(markerFile); any = true; }
            if (Directory.Exists(pluginFolder)) { Directory.Delete(pluginFolder, true); any = true; }
            try { if (File.Exists(stampFile)) File.Delete(stampFile); } catch { }
            return any;
        }

        /// <summary>
        /// Keeps the first dotted numeric run after trimming and stripping a byte-order mark, and
        /// needs at least one dot. Example: "v2.3.1 beta" gives "2.3.1", while "15" gives "".
        /// </summary>
        private static string NormalizeVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Trim().TrimStart('\uFEFF');
            Match m = Regex.Match(text, @"\d+(?:\.\d+)+");
            if (!m.Success) return "";
            return m.Value;
        }

        private static string NormalizeNotice(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Trim().TrimStart('\uFEFF');
        }

        private static string FetchText(string url)
        {
            // Appends "_t=" and the current UTC tick count, using "&" if the URL already has a
            // query, so every request has a unique URL and bypasses caches.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "_t=" + DateTime.UtcNow.Ticks);
            req.Method = "GET";
            req.UserAgent = "BelleLix/2.0";
            // Twelve-second limits for connecting and for each read. A timeout throws, and every
            // caller catches it.
            req.Timeout = 12000;
            req.ReadWriteTimeout = 12000;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            req.Headers.Add("Cache-Control", "no-cache");
            req.Headers.Add("Pragma", "no-cache");
            // The body is always decoded as UTF-8, whatever charset the server declares.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream st = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(st, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Returns the highest version found in the user and common Plugins directories. It checks
        /// both stamp files, the marker file's embedded version and several version files inside
        /// the plugin folder, and returns "" when none is readable. Example: stamp "2.3.0" and
        /// marker "2.3.1" give "2.3.1".
        /// </summary>
        private static string ReadLocalVersion(SketchUpInstall item)
        {
            string ver = "";
            string[] bases = new string[] { item.PluginsUser, item.PluginsCommon };
            foreach (string b in bases)
            {
                if (string.IsNullOrEmpty(b) || !Directory.Exists(b)) continue;
                string[] stampFiles = new string[]
                {
                    Path.Combine(b, PluginFolder, VersionStampFile),
                    Path.Combine(b, "toy_toy_version.txt")
                };
                foreach (string stampFile in stampFiles)
                {
                    if (!File.Exists(stampFile)) continue;
                    try
                    {
                        string v = NormalizeVersion(File.ReadAllText(stampFile, Encoding.UTF8));
                        if (!string.IsNullOrEmpty(v)) ver = MaxVersion(ver, v);
                    }
                    catch { }
                }
                string rubyVer = ExtractVersionFromFile(Path.Combine(b, PluginMarker));
                if (!string.IsNullOrEmpty(rubyVer)) ver = MaxVersion(ver, rubyVer);
                string folderDir = Path.Combine(b, PluginFolder);
                if (Directory.Exists(folderDir))
                {
                    string[] vFiles = new string[] { "version.txt", "VERSION", "VERSION.txt" };
                    foreach (string fName in vFiles)
                    {
                        string vf = Path.Combine(folderDir, fName);
                        if (File.Exists(vf))
                        {
                            try
                            {
                                string v = NormalizeVersion(File.ReadAllText(vf, Encoding.UTF8));
                                if (!string.IsNullOrEmpty(v)) ver = MaxVersion(ver, v);
                            }
                            catch { }
                        }
                    }
                }
            }
            return ver;
        }

        private static string MaxVersion(string a, string b)
        {
            // An empty side yields the other; for equal versions `a` is kept, because
            // `VersionNewer` returns false on a tie.
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            return VersionNewer(b, a) ? b : a;
        }

        /// <summary>
        /// Reads a version string embedded in a Ruby file and returns "" for a missing, unreadable
        /// or unmatched file.
        /// </summary>
        private static string ExtractVersionFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
            try
            {
                string text;
                using (FileStream fs = File.OpenRead(path))
                {
                    // Only the first 64 KiB is read, so the version assignment must appear near
                    // the top of the file; the cast to int is safe because of the cap.
                    int len = (int)Math.Min(fs.Length, 64 * 1024);
                    byte[] buf = new byte[len];
                    int read = fs.Read(buf, 0, len);
                    text = Encoding.UTF8.GetString(buf, 0, read);
                }
                // A file whose text mentions both of these words is treated as carrying no
                // readable version.
                if (text.IndexOf("RubyGuardian", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    text.IndexOf("FGLoader", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "";

                // Patterns are tried from most to least specific and the first match wins.
                // Example: `VERSION = '3.0.5'` fails the first two, matches the third
                // case-insensitively and gives "3.0.5".
                string[] patterns = new string[]
                {
                    @":version\s*=>\s*[""'](\d+(?:\.\d+)+)[""']",
                    @"ext\.version\s*=\s*[""'](\d+(?:\.\d+)+)[""']",
                    @"version\s*=\s*[""'](\d+(?:\.\d+)+)[""']"
                };
                foreach (string pat in patterns)
                {
                    Match m = Regex.Match(text, pat, RegexOptions.IgnoreCase);
                    if (m.Success) return m.Groups[1].Value;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// True only when `a` is strictly newer. Parts are compared as integers, with missing parts
        /// counted as zero. Examples: "2.10" vs "2.9" gives true, and "2.1" vs "2.1.0" gives false
        /// because they are equal.
        /// </summary>
        private static bool VersionNewer(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            int[] pa = ParseVersionParts(a);
            int[] pb = ParseVersionParts(b);
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb) return va > vb;
            }
            return false;
        }

        private static int[] ParseVersionParts(string ver)
        {
            string[] parts = ver.Split('.');
            int[] nums = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int n;
                // A part that is not a number counts as 0. Example: "2.x.3" parses to [2, 0, 3].
                nums[i] = int.TryParse(parts[i], out n) ? n : 0;
            }
            return nums;
        }

        /// <summary>
        /// Writes the normalized version, followed by a newline, to both stamp locations as UTF-8
        /// without a byte-order mark. Empty input or a string without a dotted number writes
        /// nothing, and write errors are swallowed so the install is still reported as successful.
        /// </summary>
        private static void WriteVersionStamp(string pluginsDir, string version)
        {
            if (string.IsNullOrEmpty(pluginsDir) || string.IsNullOrEmpty(version)) return;
            version = NormalizeVersion(version);
            if (string.IsNullOrEmpty(version)) return;
            string text = version + Environment.NewLine;
            try
            {
                string folderDir = Path.Combine(pluginsDir, PluginFolder);
                Directory.CreateDirectory(folderDir);
                File.WriteAllText(Path.Combine(folderDir, VersionStampFile), text, new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(pluginsDir, "toy_toy_version.txt"), text, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Stamps the version after a dropped package that contains the marker. It prefers the
        /// version inside the installed marker file and falls back to the server version; this runs
        /// on the worker, so the network call does not block the UI.
        /// </summary>
        private static void StampAfterLocalInstall(string pluginsDir)
        {
            if (string.IsNullOrEmpty(pluginsDir)) return;
            string ver = ExtractVersionFromFile(Path.Combine(pluginsDir, PluginMarker));
            if (string.IsNullOrEmpty(ver))
            {
                try { ver = NormalizeVersion(FetchText(VersionUrl)); } catch { }
            }
            if (!string.IsNullOrEmpty(ver)) WriteVersionStamp(pluginsDir, ver);
        }

        /// <summary>
        /// Streams the response to `dest` in 64 KiB chunks and reports bytes so far and the total,
        /// which is -1 when the server sends no length. The limits are two minutes. On an exception
        /// a partial file stays behind, and `StartDownloadInstall` deletes it in its `finally`.
        /// </summary>
        private static void DownloadFile(string url, string dest, Action<long, long> progress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "BelleLix/2.0";
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (FileStream fs = File.Create(dest))
            {
                long total = resp.ContentLength;
                long done = 0;
                byte[] buf = new byte[64 * 1024];
                int n;
                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    done += n;
                    if (progress != null) progress(done, total);
                }
            }
        }

        /// <summary>
        /// Unzips the package into a private temp folder and copies its top-level entries into
        /// `targetPlugins`. Any directory already in the target is replaced as a whole, and files
        /// are overwritten. The temp folder is removed even when copying fails.
        /// </summary>
        private static void ExtractRbz(string rbzPath, string targetPlugins, string requiredMarker)
        {
            Directory.CreateDirectory(targetPlugins);
            string tmp = Path.Combine(Path.GetTempPath(), "extract_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(rbzPath, tmp);
                string source = tmp;
                if (!string.IsNullOrEmpty(requiredMarker))
                {
                    string marker = null;
                    // The first match anywhere in the archive is used, so a package wrapped in an
                    // extra top folder still installs from the folder that holds the marker;
                    // entries outside that folder are not copied.
                    foreach (string f in Directory.GetFiles(tmp, requiredMarker, SearchOption.AllDirectories)) { marker = f; break; }
                    if (marker == null) throw new Exception("安装包中未找到 " + requiredMarker);
                    source = Path.GetDirectoryName(marker);
                }
                // With a marker required, the old loader file and plugin folder are deleted before
                // copying, so files missing from the new release do not survive.
                if (!string.IsNullOrEmpty(requiredMarker))
                {
                    string oldMarker = Path.Combine(targetPlugins, PluginMarker);
                    string oldFolder = Path.Combine(targetPlugins, PluginFolder);
                    if (File.Exists(oldMarker)) File.Delete(oldMarker);
                    if (Directory.Exists(oldFolder)) Directory.Delete(oldFolder, true);
                }
                foreach (string entry in Directory.GetFileSystemEntries(source))
                {
                    string destPath = Path.Combine(targetPlugins, Path.GetFileName(entry));
                    if (Directory.Exists(entry))
                    {
                        if (Directory.Exists(destPath)) Directory.Delete(destPath, true);
                        CopyDirectory(entry, destPath);
                    }
                    else
                    {
                        File.Copy(entry, destPath, true);
                    }
                }
            }
            finally
            {
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing files; `File.Copy` errors propagate to the
        /// caller.
        /// </summary>
        private static void CopyDirectory(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src)) CopyDirectory(d, Path.Combine(dest, Path.GetFileName(d)));
        }

        /// <summary>
        /// Merges SketchUp installs found in the registry, in Program Files and in the per-user and
        /// machine app-data folders into one record per year. Fields already set by an earlier
        /// source are kept. It then keeps the years 2013–2035, newest first, fills in the plugin
        /// and config paths, and drops any year without an executable, install folder, user config
        /// folder or plugins folder on disk.
        /// </summary>
        private static List<SketchUpInstall> DiscoverSketchUp()
        {
            Dictionary<int, SketchUpInstall> found = new Dictionary<int, SketchUpInstall>();
            Action<int, string, Action<SketchUpInstall>> addRecord = delegate (int year, string versionName, Action<SketchUpInstall> apply)
            {
                SketchUpInstall it;
                // The first source to report a year also fixes its display name; later sources
                // only fill fields that are still empty.
                if (!found.TryGetValue(year, out it))
                {
                    it = new SketchUpInstall { Year = year, VersionName = versionName };
                    found[year] = it;
                }
                apply(it);
            };

            // Both machine-wide and per-user hives are searched, each in the native and the 32-bit
            // registry view.
            RegistryKey[] roots = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
            foreach (RegistryKey root in roots)
            {
                string[] paths = new string[] { @"SOFTWARE\SketchUp", @"SOFTWARE\WOW6432Node\SketchUp" };
                foreach (string path in paths)
                {
                    using (RegistryKey baseKey = root.OpenSubKey(path))
                    {
                        if (baseKey == null) continue;
                        foreach (string sub in baseKey.GetSubKeyNames())
                        {
                            int? year = YearFromName(sub);
                            if (!year.HasValue) continue;
                            string loc = null;
                            // The install path is taken from the default value of an
                            // `InstallLocation` subkey, or else from the default value of the
                            // version key itself; trailing slashes are trimmed.
                            using (RegistryKey k = baseKey.OpenSubKey(sub + @"\InstallLocation"))
                            { if (k != null) loc = k.GetValue(null) as string; }
                            if (string.IsNullOrEmpty(loc))
                            {
                                using (RegistryKey k = baseKey.OpenSubKey(sub))
                                { if (k != null) loc = k.GetValue(null) as string; }
                            }
                            if (!string.IsNullOrEmpty(loc)) loc = loc.TrimEnd('\\', '/');
                            // Example: a key "SketchUp 2023" keeps its own name, while a key
                            // "2023" becomes "SketchUp 2023".
                            string versionName = sub.StartsWith("SketchUp", StringComparison.OrdinalIgnoreCase) ? sub : "SketchUp " + year;
                            addRecord(year.Value, versionName, delegate (SketchUpInstall item)
                            {
                                if (string.IsNullOrEmpty(item.InstallDir) && !string.IsNullOrEmpty(loc)) item.InstallDir = loc;
                                if (string.IsNullOrEmpty(item.ExePath) && !string.IsNullOrEmpty(loc)) item.ExePath = FindSketchUpExe(loc);
                            });
                        }
                    }
                }
            }

            // Empty folder paths are skipped. If both values point to the same folder, the
            // year-keyed dictionary merges the duplicates.
            string[] progDirs = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
            foreach (string pf in progDirs)
            {
                if (string.IsNullOrEmpty(pf)) continue;
                string skDir = Path.Combine(pf, "SketchUp");
                if (!Directory.Exists(skDir)) continue;
                foreach (string child in Directory.GetDirectories(skDir))
                {
                    int? year = YearFromName(Path.GetFileName(child));
                    if (!year.HasValue) continue;
                    string versionName = Path.GetFileName(child).StartsWith("SketchUp", StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(child) : "SketchUp " + year;
                    addRecord(year.Value, versionName, delegate (SketchUpInstall item)
                    {
                        if (string.IsNullOrEmpty(item.InstallDir)) item.InstallDir = child;
                        if (string.IsNullOrEmpty(item.ExePath)) item.ExePath = FindSketchUpExe(child);
                    });
                }
            }

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string[] cfgRoots = new string[] { Path.Combine(appData, "SketchUp"), Path.Combine(localApp, "SketchUp"), Path.Combine(commonApp, "SketchUp") };
            foreach (string cfg in cfgRoots)
            {
                if (!Directory.Exists(cfg)) continue;
                foreach (string child in Directory.GetDirectories(cfg))
                {
                    int? year = YearFromName(Path.GetFileName(child));
                    if (!year.HasValue) continue;
                    string folderName = Path.GetFileName(child);
                    string versionName = folderName.IndexOf("SketchUp", StringComparison.OrdinalIgnoreCase) >= 0 ? folderName : "SketchUp " + year;
                    // Config folders only create a record for their year; they add no install
                    // path.
                    addRecord(year.Value, versionName, delegate (SketchUpInstall item) { });
                }
            }

            List<SketchUpInstall> result = new List<SketchUpInstall>();
            List<int> keys = new List<int>(found.Keys);
            keys.Sort();
            // Sorting ascending and then reversing lists the newest year first, and the page shows
            // the list in that order.
            keys.Reverse();
            foreach (int year in keys)
            {
                // Filters out years taken from unrelated "20xx" text in folder or key names.
                if (year < 2013 || year > 2035) continue;
                SketchUpInstall it = found[year];
                string yearTag = "SketchUp " + year;
                // The nested layout is tried before the flat one. Example for 2023:
                // %AppData%\SketchUp\SketchUp 2023\SketchUp\Plugins, then
                // %AppData%\SketchUp\SketchUp 2023\Plugins.
                string[] userCands = new string[] { Path.Combine(appData, "SketchUp", yearTag, "SketchUp", "Plugins"), Path.Combine(appData, "SketchUp", yearTag, "Plugins") };
                string[] commonCands = new string[] { Path.Combine(commonApp, "SketchUp", yearTag, "SketchUp", "Plugins"), Path.Combine(commonApp, "SketchUp", yearTag, "Plugins") };
                it.PluginsUser = PickDir(userCands);
                it.PluginsCommon = PickDir(commonCands);
                it.ConfigUser = Path.Combine(appData, "SketchUp", yearTag);
                it.ConfigCommon = Path.Combine(commonApp, "SketchUp", yearTag);
                if (string.IsNullOrEmpty(it.ExePath) && !string.IsNullOrEmpty(it.InstallDir)) it.ExePath = FindSketchUpExe(it.InstallDir);
                bool valid = !string.IsNullOrEmpty(it.ExePath) || (!string.IsNullOrEmpty(it.InstallDir) && Directory.Exists(it.InstallDir));
                bool cfgExists = Directory.Exists(it.ConfigUser);
                bool plugExists = Directory.Exists(it.PluginsUser) || Directory.Exists(it.PluginsCommon);
                // A record is kept if any one of these holds, so a year with only leftover config
                // folders still appears in the list.
                if (valid || cfgExists || plugExists) result.Add(it);
            }
            return result;
        }

        /// <summary>
        /// Returns the first existing candidate. If none exists it still returns the first one, so
        /// callers get a path they can create.
        /// </summary>
        private static string PickDir(string[] cands)
        {
            string fallback = cands.Length > 0 ? cands[0] : "";
            foreach (string c in cands) if (Directory.Exists(c)) return c;
            return fallback;
        }

        private static string FindSketchUpExe(string installDir)
        {
            if (string.IsNullOrEmpty(installDir)) return "";
            string[] cands = new string[] { Path.Combine(installDir, "SketchUp.exe"), Path.Combine(installDir, "SketchUp", "SketchUp.exe") };
            // Looks for SketchUp.exe at the root of the install folder and one level down in a
            // SketchUp subfolder; "" means neither exists.
            foreach (string c in cands) if (File.Exists(c)) return c;
            return "";
        }

        private static int? YearFromName(string name)
        {
            // Takes the first "20" followed by two digits anywhere in the name; a null name
            // matches nothing. Example: "SketchUp 2019 (x64)" gives 2019.
            Match m = Regex.Match(name ?? "", @"(20\d{2})");
            if (!m.Success) return null;
            return int.Parse(m.Groups[1].Value);
        }

        private static string EscapeJs(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are escaped first so the escapes added afterwards are not doubled.
            // Example: a name with a quote character becomes backslash-quote inside the JSON
            // string.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
        }

        /// <summary>
        /// Copies the eight properties into a new object, so worker threads read values that later
        /// changes to the list cannot reach.
        /// </summary>
        private static SketchUpInstall CloneInstall(SketchUpInstall src)
        {
            return new SketchUpInstall
            {
                VersionName = src.VersionName,
                Year = src.Year,
                InstallDir = src.InstallDir,
                ExePath = src.ExePath,
                PluginsUser = src.PluginsUser,
                PluginsCommon = src.PluginsCommon,
                ConfigUser = src.ConfigUser,
                ConfigCommon = src.ConfigCommon
            };
        }
    }
}
