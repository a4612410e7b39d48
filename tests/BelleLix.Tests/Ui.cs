/*
 * Opens the application once on its own STA thread, finds its window through
 * Application.OpenForms, and lets tests act as the page and the user would: calling the
 * ScriptBridge, answering message boxes, and reading private members by reflection. Helpers reach
 * the UI thread through Invoke and poll with WaitFor. Plugins and InstallDir give the install
 * layout: Plugins folders under ApplicationData/SketchUp, install folders under HOME/SketchUp.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BelleLix.Tests
{
    /// <summary>
    /// The window as Main opens it, driven the way its page drives it: through its ScriptBridge.
    /// The stand-in installs of SketchUp 2021 and 2023 are laid out by run.sh in the tests' own HOME.
    /// </summary>
    static class Ui
    {
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static readonly string Config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SketchUp");

        public static MainForm Form
        {
            get
            {
                // Any undisposed MainForm is reused, so tests share one window. Only when none is
                // open does it run the assembly's entry point on a background STA thread, which
                // WinForms and WebBrowser need; being a background thread, it cannot keep the test
                // process alive.
                MainForm open = Forms().OfType<MainForm>().FirstOrDefault(f => !f.IsDisposed);
                if (open != null) return open;
                Thread ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                return WaitFor(() => Forms().OfType<MainForm>().FirstOrDefault(f => f.Visible));
            }
        }

        static Form[] Forms()
        {
            // OpenForms can throw while the UI thread changes it during enumeration; returning an
            // empty array lets polling callers simply try again.
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; }
        }

        public static ScriptBridge Bridge
        {
            // The same object the page's script calls through window.external.
            get { return (ScriptBridge)Form.Controls.OfType<WebBrowser>().Single().ObjectForScripting; }
        }

        /// <summary>Calls the bridge as the page does, and waits until the form has run what it queued.</summary>
        public static void Click(Action<ScriptBridge> call)
        {
            call(Bridge);
            // The empty delegate runs only after the work the bridge queued earlier. A modal box
            // opened by that work pumps messages too, so Click returns with the box still open for
            // Answer to find.
            Form.Invoke((Action)delegate { });
        }

        /// <summary>Answers the next message box as a user would and returns its text.</summary>
        public static string Answer(DialogResult result)
        {
            Form box = WaitFor(() => Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible));
            // The message box's form type and its private text field are looked up by name, by
            // reflection.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Invoke((Action)delegate { box.DialogResult = result; });
            // Waits until the box is gone so the next Answer cannot pick up the same box again.
            WaitFor(() => !Forms().Contains(box));
            return text;
        }

        public static T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public static object Call(string name, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static string Plugins(int year)
        {
            return Path.Combine(Config, "SketchUp " + year, "SketchUp", "Plugins");
        }

        public static string InstallDir(int year)
        {
            return Path.Combine(Home, "SketchUp", "SketchUp " + year);
        }

        /// <summary>Empty Plugins and config folders for 2023 and 2021, an empty trash, and a refreshed list.</summary>
        public static void Reset()
        {
            foreach (Form box in Forms().Where(f => f.GetType().Name == "MessageBoxForm"))
                box.Invoke((Action)delegate { box.DialogResult = DialogResult.No; });
            // Stray boxes are closed with No, and Reset waits for busy to clear so no job is still
            // writing into the folders it is about to delete.
            WaitFor(() => !Field<bool>("busy"));
            // Deletes the whole SketchUp config folder, including extra years such as 2019, and
            // the trash.
            foreach (string dir in new[] { Config, Path.Combine(Home, ".local", "share", "Trash") })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Plugins(2021));
            Directory.CreateDirectory(Plugins(2023));
            File.Delete(Path.Combine(Home, "explorer.log"));
            // Refresh rebuilds the list, and index 0 selects 2023.
            Click(b => { b.Refresh(); b.SelectVersion(0); });
        }

        public static void Zip(string path, string entry, string text)
        {
            // Create mode does not overwrite an existing file, so callers zip into fresh paths;
            // each archive holds a single entry.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open()))
                w.Write(text);
        }

        public static string ReadIfAny(params string[] path)
        {
            string file = Path.Combine(path);
            // Trimmed so that trailing newlines from echo and tee do not matter; null while the
            // file is absent keeps WaitFor polling.
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        public static T WaitFor<T>(Func<T> probe, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                T value = probe();
                // Any default value (null, false, 0) counts as not ready yet, so a probe cannot
                // wait for a value that is itself a default; the probe is tried every 100 ms until
                // the limit, 60 seconds unless given.
                if (!Equals(value, default(T))) return value;
                if (DateTime.UtcNow > end) throw new TimeoutException("waited " + seconds + " s in vain");
                Thread.Sleep(100);
            }
        }
    }
}
