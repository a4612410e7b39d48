/*
 * Describes each detected SketchUp installation, checks whether plugin files exist in its user or
 * shared plugin folder, and exposes a COM-visible bridge that page script calls through
 * window.external. Every bridge method except DragWindow routes its call through the form's
 * InvokeAction, passing any version index through to a MainForm handler. Main turns on visual
 * styles and runs MainForm.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelleLix
{
    /// <summary>
    /// 描述一个已安装的 SketchUp 版本
    /// </summary>
    public sealed class SketchUpInstall
    {
        public string VersionName;
        public int Year;

        /// <summary>
        /// 检测 Toy_Suite.rb 是否已安装
        /// </summary>
        public bool IsPluginInstalled()
        {
            // A null folder becomes "" because Path.Combine throws on null; the check then tests
            // the bare relative name against the working directory. The user folder is tried
            // first, and a match in either folder counts as installed.
            return (File.Exists(Path.Combine(PluginsUser ?? "", "Toy_Suite.rb"))
                    || File.Exists(Path.Combine(PluginsCommon ?? "", "Toy_Suite.rb")));
        }

        /// <summary>
        /// 检测 fgloader 是否已安装（检查 loader.rb）
        /// </summary>
        public bool IsFgloaderInstalled()
        {
            // Same rule as above, but for the loader.rb file inside an fgloader subfolder.
            return (File.Exists(Path.Combine(PluginsUser ?? "", "fgloader", "loader.rb"))
                    || File.Exists(Path.Combine(PluginsCommon ?? "", "fgloader", "loader.rb")));
        }

        /// <summary>
        /// 获取用于安装插件文件的首选插件目录（优先 User）
        /// </summary>
        public string PrimaryPluginsDir
        {
            get
            {
                // A null or empty user folder falls back to the shared folder, which may itself be
                // empty.
                if (!string.IsNullOrEmpty(PluginsUser)) return PluginsUser;
                return PluginsCommon;
            }
        }

        public string InstallDir = "";
        public string ExePath = "";
        public string PluginsUser = "";
        public string PluginsCommon = "";
        public string ConfigUser = "";
        public string ConfigCommon = "";
    }

    /// <summary>
    /// 暴露给 JS 的桥接对象（通过 window.external.xxx 调用）
    /// </summary>
    [ComVisible(true)]
    public class ScriptBridge
    {
        private readonly MainForm _form;

        public ScriptBridge(MainForm form)
        {
            _form = form;
        }

        public void DragWindow()
        {
            // Unlike the other bridge methods, this call reaches the form directly rather than
            // through InvokeAction.
            _form.BeginDragWindow();
        }

        public void Minimize()
        {
            _form.InvokeAction(() => _form.WindowState = FormWindowState.Minimized);
        }

        public void Close()
        {
            _form.InvokeAction(() => _form.Close());
        }

        /// <summary>
        /// The index is forwarded unchanged; this class does no range check.
        /// </summary>
        public void SelectVersion(int index)
        {
            _form.InvokeAction(() => _form.OnSelectVersion(index));
        }

        public void Install(int index)
        {
            _form.InvokeAction(() => _form.OnInstallPlugin(index));
        }

        public void Uninstall(int index)
        {
            _form.InvokeAction(() => _form.OnUninstall(index));
        }

        public void Repair(int index)
        {
            _form.InvokeAction(() => _form.OnRepairFgloader(index));
        }

        public void Refresh()
        {
            _form.InvokeAction(() => _form.RefreshAll());
        }

        public void OpenDir(int index)
        {
            _form.InvokeAction(() => _form.OnOpenPluginsDir(index));
        }

        public void Launch(int index)
        {
            _form.InvokeAction(() => _form.OnLaunch(index));
        }

        public void OpenSite()
        {
            _form.InvokeAction(() => _form.OpenOfficialSite());
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms and the COM objects it hosts need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
