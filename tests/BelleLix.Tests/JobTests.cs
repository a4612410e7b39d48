/*
 * Drives the form's jobs through the ScriptBridge that the page's script calls, then checks the
 * result in three ways: the files on disk, the form's private fields (read by reflection), and the
 * text of each message box it answers. Every test shares one open window and one HOME, so files,
 * the selected index and the busy flag carry over from one test to the next unless Ui.Reset clears
 * them. Work that finishes later, such as the update check, a launch or the explorer call, is
 * observed by polling with Ui.WaitFor, not by events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BelleLix.Tests
{
    /// <summary>One test a job, through the form's ScriptBridge as the page calls it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Reads the form's private list on each access, so it always shows the latest Refresh;
        /// index 0 is the newest year.
        /// </summary>
        static List<SketchUpInstall> Installs
        {
            get { return Ui.Field<List<SketchUpInstall>>("installs"); }
        }

        /// <summary>An installed plugin whose only version is the stamp.</summary>
        static void Stamp(int year, string version)
        {
            // The main .rb holds no version line, so the version can only come from the stamp file
            // written next to it.
            File.WriteAllText(Path.Combine(Ui.Plugins(year), "Toy_Suite.rb"), "# Toy");
            File.WriteAllText(Path.Combine(Ui.Plugins(year), "toy_toy_version.txt"), version);
        }

        static string[] Entries(string dir)
        {
            // Sorted ordinally by name, so the array assertions do not depend on the order in
            // which the file system lists entries.
            return Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void StartOpensTheBorderlessWindow()
        {
            // Ui.Form starts the application itself when no window is open, so this test can also
            // run first.
            MainForm form = Ui.Form;
            Assert.Equal("Toy参数柜体工具安装器", form.Text);
            Assert.Equal(new System.Drawing.Size(630, 515), form.Size);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        }

        [Fact]
        public void RefreshListsTheVersionsNewestFirst()
        {
            Ui.Reset();
            // Reset leaves 2023 at index 0 and 2021 at index 1.
            Assert.Equal(new[] { 2023, 2021 }, Installs.Select(i => i.Year));
            Assert.Equal(Ui.Plugins(2021), Installs[1].PluginsUser);
            Assert.Equal(Path.Combine(Ui.InstallDir(2021), "SketchUp.exe"), Installs[1].ExePath);
            // A single Toy_Suite.rb in the Plugins folder is enough to count as installed after
            // the next Refresh; the flags follow list order, 2023 then 2021.
            Assert.DoesNotContain(Installs, i => i.IsPluginInstalled());
            File.WriteAllText(Path.Combine(Ui.Plugins(2021), "Toy_Suite.rb"), "# Toy");
            Ui.Click(b => b.Refresh());
            Assert.Equal(new[] { false, true }, Installs.Select(i => i.IsPluginInstalled()));
        }

        [Fact]
        public void SelectVersionMovesTheUpdateCheckAlong()
        {
            Ui.Reset();
            // The portal reports 2.3.1, so a 2.0.0 stamp on 2021 makes the background check set
            // hasUpdate once index 1 is selected.
            Stamp(2021, "2.0.0");
            Ui.Click(b => b.SelectVersion(1));
            Assert.Equal(1, Ui.Field<int>("selectedIndex"));
            Ui.WaitFor(() => Ui.Field<bool>("hasUpdate"));
            Ui.Click(b => b.SelectVersion(0));
            Assert.Equal(0, Ui.Field<int>("selectedIndex"));
            // 2023 has no plugin, so switching back clears hasUpdate by the time Click returns,
            // with no waiting.
            Assert.False(Ui.Field<bool>("hasUpdate"));
        }

        [Fact]
        public void InstallDownloadsThePluginAndAsksBeforeOverwriting()
        {
            Ui.Reset();
            string plugins = Ui.Plugins(2023);
            // Into an empty folder nothing is asked first: the first box is the success report,
            // and the stamp is written both inside Toy_Suite and beside the main .rb.
            Ui.Click(b => b.Install(0));
            Assert.Equal("Toy参数柜体工具安装成功！\n\n安装目录：\n" + plugins, Ui.Answer(DialogResult.OK));
            Assert.Contains("ext.version = \"2.3.1\"", Ui.ReadIfAny(plugins, "Toy_Suite.rb"));
            Assert.True(File.Exists(Path.Combine(plugins, "Toy_Suite", "main.rb")));
            Assert.Equal("2.3.1", Ui.ReadIfAny(plugins, "Toy_Suite", "toy_version.txt"));
            Assert.Equal("2.3.1", Ui.ReadIfAny(plugins, "toy_toy_version.txt"));

            // Changed content marks the plugin as installed; answering No to the box must leave
            // the file as it is and clear busy, or later jobs would be refused.
            File.WriteAllText(Path.Combine(plugins, "Toy_Suite.rb"), "# mine");
            Ui.Click(b => b.Install(0));
            Assert.Equal("检测到当前版本已安装Toy参数柜体工具，需要覆盖安装吗？", Ui.Answer(DialogResult.No));
            Assert.Equal("# mine", Ui.ReadIfAny(plugins, "Toy_Suite.rb"));
            Assert.False(Ui.Field<bool>("busy"));
        }

        [Fact]
        public void UpdateCheckComparesTheStampWithThePortal()
        {
            Ui.Reset();
            Stamp(2023, "2.3.1");
            Ui.Click(b => b.Refresh());
            // Waiting for remoteVersion makes sure the portal has answered before the comparison;
            // equal versions give no update.
            Ui.WaitFor(() => Ui.Field<string>("remoteVersion") == "2.3.1");
            Assert.False(Ui.Field<bool>("hasUpdate"));
            Stamp(2023, "2.0.0");
            Ui.Click(b => b.Refresh());
            // 2.0.0 is older than 2.3.1, so this time the check must set hasUpdate.
            Ui.WaitFor(() => Ui.Field<bool>("hasUpdate"));
            Assert.Equal("2.3.1", Ui.Field<string>("remoteVersion"));
        }

        [Fact]
        public void NoticeJoinsThePortalsLines()
        {
            // Calls the protected OnDocumentCompleted on the UI thread, as if the page had
            // finished loading; the joined notice shows up later, so it is polled for.
            WebBrowser page = Ui.Form.Controls.OfType<WebBrowser>().Single();
            page.Invoke((Action)delegate
            {
                typeof(WebBrowser).GetMethod("OnDocumentCompleted", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(page, new object[] { new WebBrowserDocumentCompletedEventArgs(new Uri("about:blank")) });
            });
            const string notice = "Toy参数柜体工具 2.3.1 已发布，请点击「更新」升级。  |  安装前请先退出草图大师。";
            Ui.WaitFor(() => Ui.Field<string>("noticeFullText") == notice);
        }

        [Fact]
        public void UninstallRemovesThePluginOnlyWhereItIs()
        {
            // Plugins holds the stamp, the main .rb, a Toy_Suite folder and an unrelated other.rb;
            // only other.rb may survive the uninstall.
            Ui.Reset();
            string plugins = Ui.Plugins(2023);
            Stamp(2023, "2.3.1");
            Directory.CreateDirectory(Path.Combine(plugins, "Toy_Suite"));
            File.WriteAllText(Path.Combine(plugins, "other.rb"), "");
            File.WriteAllText(Path.Combine(Ui.Plugins(2021), "other.rb"), "");
            Ui.Click(b => b.Uninstall(0));
            Assert.Equal("确认卸载Toy参数柜体工具吗？", Ui.Answer(DialogResult.Yes));
            Assert.Equal("卸载成功！", Ui.Answer(DialogResult.OK));
            Assert.Equal(new[] { "other.rb" }, Entries(plugins));

            // 2021 has no plugin, so Uninstall shows only a notice and changes nothing in its
            // folder.
            Ui.Click(b => b.Uninstall(1));
            Assert.Equal("当前版本未安装Toy参数柜体工具。", Ui.Answer(DialogResult.OK));
            Assert.Equal(new[] { "other.rb" }, Entries(Ui.Plugins(2021)));
        }

        [Fact]
        public void RepairTrashesEveryFgloaderAndReinstallsIt()
        {
            Ui.Reset();
            string plugins = Ui.Plugins(2023);
            string config = Path.Combine(Ui.Config, "SketchUp 2023");
            // With no fgloader anywhere, the first box mentions it; answering No must leave
            // Plugins empty.
            Ui.Click(b => b.Repair(0));
            Assert.Contains("未检测到 fgloader 文件夹", Ui.Answer(DialogResult.No));
            Assert.Empty(Entries(plugins));

            Directory.CreateDirectory(Path.Combine(plugins, "fgloader"));
            File.WriteAllText(Path.Combine(plugins, "fgloader", "old.rb"), "");
            Directory.CreateDirectory(Path.Combine(config, "fgloader"));
            Ui.Click(b => b.Repair(0));
            string question = Ui.Answer(DialogResult.Yes);
            // Both folders are listed in the question, the config one first, each followed by a
            // newline.
            Assert.Contains(Path.Combine(config, "fgloader") + "\n" + Path.Combine(plugins, "fgloader") + "\n", question);
            Assert.StartsWith("修复环境安装成功！", Ui.Answer(DialogResult.OK));
            Assert.Equal(new[] { "loader.rb" }, Entries(Path.Combine(plugins, "fgloader")));
            Assert.False(Directory.Exists(Path.Combine(config, "fgloader")));
            string trash = Path.Combine(Ui.Home, ".local", "share", "Trash");
            // Both folders go to the freedesktop trash; the second item with the same name gets
            // the suffix .1, and the Plugins copy (which still holds old.rb) is expected there.
            Assert.Equal(new[] { "fgloader", "fgloader.1" }, Entries(Path.Combine(trash, "files")));
            Assert.True(File.Exists(Path.Combine(trash, "files", "fgloader.1", "old.rb")));
            // The trashinfo Path has its spaces percent-encoded, so "SketchUp 2023" appears as
            // "SketchUp%202023".
            Assert.Contains("Path=" + plugins.Replace(" ", "%20") + "/fgloader\n", Ui.ReadIfAny(trash, "info", "fgloader.1.trashinfo"));
        }

        [Fact]
        public void OpenDirShowsThePluginsFolderInExplorer()
        {
            Ui.Reset();
            // Index 1 is 2021; explorer.exe is expected to write its command line to explorer.log
            // in HOME, and the file is polled for because the process runs on its own.
            Ui.Click(b => b.OpenDir(1));
            Assert.StartsWith("explorer.exe " + Ui.Plugins(2021) + "\n", Ui.WaitFor(() => Ui.ReadIfAny(Ui.Home, "explorer.log")));
        }

        [Fact]
        public void LaunchRunsThatVersionsSketchUp()
        {
            Ui.Reset();
            // SketchUp.exe in the install folder lists the *.rb files in this year's Plugins and
            // tees the list into SketchUp.log; deleting the log first makes sure the wait sees
            // only this run.
            File.WriteAllText(Path.Combine(Ui.Plugins(2023), "Toy_Suite.rb"), "# Toy");
            string log = Path.Combine(Ui.InstallDir(2023), "SketchUp.log");
            File.Delete(log);
            Ui.Click(b => b.Launch(0));
            Ui.WaitFor(() => Ui.ReadIfAny(log) == "SketchUp 2023\n  loads Toy_Suite.rb");

            // A config folder with no install behind it shows up after Refresh as the oldest entry
            // with an empty ExePath, so Launch can only report that it found no program.
            Directory.CreateDirectory(Path.Combine(Ui.Config, "SketchUp 2019"));
            Ui.Click(b => b.Refresh());
            Assert.Equal("", Installs[2].ExePath);
            Ui.Click(b => b.Launch(2));
            Assert.Equal("未检测到草图大师程序，请手动运行！", Ui.Answer(DialogResult.OK));
        }

        [Fact]
        public void DroppedPackagesInstallIntoTheSelectedVersion()
        {
            Ui.Reset();
            string plugins = Ui.Plugins(2023);
            // A fresh folder for each run, since Ui.Zip creates new archives there.
            string dir = Directory.CreateDirectory(Path.Combine(Ui.Home, "drop", Guid.NewGuid().ToString("N"))).FullName;
            string bad = Path.Combine(dir, "bad.rbz"), toy = Path.Combine(dir, "toy.rbz"), other = Path.Combine(dir, "other.zip"), notes = Path.Combine(dir, "notes.txt");
            File.WriteAllText(bad, "no zip");
            Drop(bad);
            // A .rbz that is not a zip is reported under failures, after a blank line, and nothing
            // lands in Plugins.
            Assert.Contains("\n\n失败：\nbad.rbz：", Ui.Answer(DialogResult.OK));
            Assert.Empty(Entries(plugins));

            Ui.Zip(other, "other.rb", "# other");
            // A .zip is accepted too, here through the page's Navigating rather than the form's
            // DragDrop.
            DropOnPage(other);
            Assert.StartsWith("成功安装 1 个插件包到 ", Ui.Answer(DialogResult.OK));
            Assert.Equal(new[] { "other.rb" }, Entries(plugins));

            Ui.Zip(toy, "Toy_Suite.rb", "ext.version = \"2.2.0\"");
            File.WriteAllText(notes, "");
            // notes.txt is neither counted nor reported as failed, so the count of 2 is toy.rbz
            // plus other.zip; the stamp takes the 2.2.0 read from ext.version.
            Drop(toy, other, notes);
            string report = Ui.Answer(DialogResult.OK);
            Assert.StartsWith("成功安装 2 个插件包到 ", report);
            Assert.DoesNotContain("失败", report);
            Assert.Equal(new[] { "Toy_Suite", "Toy_Suite.rb", "other.rb", "toy_toy_version.txt" }, Entries(plugins));
            Assert.Equal("2.2.0", Ui.ReadIfAny(plugins, "toy_toy_version.txt"));
        }

        /// <summary>Raises the form's DragDrop as WinForms does when files are dropped on it.</summary>
        static void Drop(params string[] files)
        {
            MainForm form = Ui.Form;
            // The file list goes in under the FileDrop format, which is where a drop handler looks
            // for dropped paths.
            DragEventArgs e = new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            form.Invoke((Action)delegate
            {
                // OnDragDrop is protected, so it is reached by reflection and run on the UI
                // thread, where the form's handlers expect to run.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
            });
        }

        /// <summary>Raises the page's Navigating as the browser does when a file is dropped on it.</summary>
        static void DropOnPage(string file)
        {
            WebBrowser page = Ui.Form.Controls.OfType<WebBrowser>().Single();
            page.Invoke((Action)delegate
            {
                // Navigating to a file: URI is what the browser does with a file dropped on it;
                // the form is expected to catch it and install the file instead.
                typeof(WebBrowser).GetMethod("OnNavigating", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new WebBrowserNavigatingEventArgs(new Uri(file), "") });
            });
        }

        [Fact]
        public void MinimizeAndCloseTheWindow()
        {
            MainForm form = Ui.Form;
            Ui.Click(b => b.Minimize());
            // WindowState is read on the UI thread through Invoke; the wait is capped at 20
            // seconds.
            Ui.WaitFor(() => (FormWindowState)form.Invoke((Func<FormWindowState>)(() => form.WindowState)) == FormWindowState.Minimized, 20);
            // Calls the bridge directly rather than through Click, because Click's Ui.Form would
            // open a new window once this one is disposed; the next test that uses Ui.Form gets a
            // fresh window.
            Ui.Bridge.Close();
            Ui.WaitFor(() => form.IsDisposed);
        }
    }
}
