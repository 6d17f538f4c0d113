// Shared by the tests: a private data folder for the whole run, English texts, and ways to reach
// what the program keeps private (its handlers, its dialogs' buttons) as a person at the screen would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// The program's windows and static state are shared, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Renravex.Tests
{
    static class Kit
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "renravex-tests-" + Guid.NewGuid().ToString("N"));

        static Kit()
        {
            // Mono takes LocalApplicationData and the user profile from these, so nothing of the
            // person running the tests is read or written.
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("HOME", Home);
            L.En = true;
            // Mono keeps the user registry under the real home whatever HOME says; this moves it here.
            typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, Path.Combine(Home, ".mono", "registry"));
            // Application.Exit closes the forms in the order they were first shown: this first one
            // refuses, so an exit the program asks for is counted and the run goes on.
            Form guard = new Form { ShowInTaskbar = false };
            guard.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.ApplicationExitCall) { Exits++; e.Cancel = true; } };
            guard.Show();
            guard.Hide();
            BridgeTests.SendBeforeAnyAppListens();
            StartApp();
        }

        /// <summary>How often the program called Application.Exit.</summary>
        public static int Exits;

        /// <summary>
        /// The running app of the whole test run, started first as Main starts it after the licence
        /// gate, so its Startup is the one that listens on the bridge's port and fetches the promos.
        /// The tools count as current and a schedule holds its queue, so it downloads nothing; its
        /// timers stop, so it does not save over the other tests' lists.
        /// </summary>
        public static MainForm App;

        static void StartApp()
        {
            Web.Init();
            Web.Page("promos", 200, "{\"promos\":[{\"title\":\"Web shop\",\"text\":\"Sites\",\"url\":\"https://a.example/\",\"sidebar\":true}," +
                "\"not a promo\",{\"title\":\"Apps\",\"url\":\"https://b.example/\",\"sidebar\":\"yes\"}]}");
            App = new MainForm();
            Settings settings = Get<Data>(App, "data").Settings;
            settings.Folder = Path.Combine(Home, "Downloads");
            settings.LastVersion = AppVersion.Text;
            settings.ToolsChecked = DateTime.Now;
            Set(App, "scheduled", (DateTime?)DateTime.Now.AddHours(1));
            App.Show();
            // Before any test can point the web elsewhere, Startup's fetches end.
            Wait(() => Get<bool>(App, "started") && !Get<bool>(App, "updating") && Promos.All.Any(), 30000);
            Get<Timer>(App, "timer").Stop();
            Get<Timer>(App, "licenseTimer").Stop();
            App.Hide();
        }

        /// <summary>
        /// Touch first in every test class, before the program's static folders are read, and not in a
        /// method that names Store: Mono sets up Store's folder when it compiles such a method.
        /// </summary>
        public static void Init() { }

        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object Call(object target, string method, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethods(Any).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Get<T>(object target, string field)
        {
            Type t = target as Type ?? target.GetType();
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, Any);
                if (f != null) return (T)f.GetValue(target is Type ? null : target);
            }
            throw new MissingFieldException(field);
        }

        public static void Set(object target, string field, object value)
        {
            Type t = target as Type ?? target.GetType();
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, Any);
                if (f != null) { f.SetValue(target is Type ? null : target, value); return; }
            }
            throw new MissingFieldException(field);
        }

        /// <summary>Raises Click on a control the way a mouse click does.</summary>
        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }

        public static Btn Button(Control form, string text)
        {
            return All(form).OfType<Btn>().First(b => b.Text == text);
        }

        public static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; }
        }

        /// <summary>
        /// Runs act on the next dialog of type T once it is on screen, as a person would answer it;
        /// then closes it with Cancel if act left it open.
        /// </summary>
        public static void OnDialog<T>(Action<T> act) where T : Form
        {
            Timer t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                t.Dispose();
                act(form);
                if (form.Visible && form.Modal && form.DialogResult == DialogResult.None) form.DialogResult = DialogResult.Cancel;
            };
            t.Start();
        }

        /// <summary>Answers the next question box with the button showing text.</summary>
        public static void Answer(string text) { OnDialog<Msg>(m => Click(Button(m, text))); }

        /// <summary>Pumps the UI thread until done holds or the time runs out.</summary>
        public static bool Wait(Func<bool> done, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }
    }
}
