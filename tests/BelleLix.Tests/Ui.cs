using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BelleLix.Tests
{
    /// <summary>
    /// The window as Main opens it, driven the way its page drives it: through its ScriptBridge.
    /// </summary>
    static class Ui
    {
        public static MainForm Form
        {
            get
            {
                MainForm open = Open();
                if (open != null) return open;
                Thread ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                return WaitFor(Open);
            }
        }

        static MainForm Open()
        {
            return Forms().OfType<MainForm>().FirstOrDefault(f => f.Visible && !f.IsDisposed);
        }

        static Form[] Forms()
        {
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; }
        }

        public static ScriptBridge Bridge
        {
            get { return (ScriptBridge)Form.Controls.OfType<WebBrowser>().Single().ObjectForScripting; }
        }

        public static T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public static T WaitFor<T>(Func<T> probe, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                T value = probe();
                if (!Equals(value, default(T))) return value;
                if (DateTime.UtcNow > end) throw new TimeoutException("waited " + seconds + " s in vain");
                Thread.Sleep(100);
            }
        }
    }
}
