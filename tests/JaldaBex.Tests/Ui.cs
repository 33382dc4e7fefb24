/*
 * Test harness that gives each test its own data folder and free port, starts the real Engine on
 * them, and drives the real Panel on one shared Windows Forms thread. Use writes the folder and
 * port into the static Wire settings and into the environment variables read by the stubs. Those
 * statics hold one Ui's values at a time, which is why the assembly turns off parallel tests. Run
 * posts the panel to the loop thread and runs the test script there once the form is shown, while
 * a timer answers any message box or file dialog that opens. Call and Program reach the engine
 * over Wire or run the built executable under mono.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaBex.Tests
{
    /// <summary>
    /// A data folder and port of its own with the gateway stand-in started by the real Engine, and
    /// the real Panel run on them. Buttons are clicked on their own page; message boxes are
    /// recorded in Said and answered Yes/OK (or with a queued DialogResult), and file and folder
    /// dialogs take the next queued path, from a timer, as a user would.
    /// </summary>
    sealed class Ui : IDisposable
    {
        internal const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Sample gateway-state.json contents that a test can pass to the constructor.
        /// </summary>
        internal const string Licensed = "{\"licensed\":true,\"institution\":\"Deneme Kurumu\"}";
        internal const string Authorized = "{\"licensed\":true,\"authorized\":true,\"institution\":\"Deneme Kurumu\"}";
        /// <summary>
        /// Node is the program path the firewall rule must name.
        /// </summary>
        internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaldaBex.exe"), Node = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe");
        /// <summary>
        /// A fresh folder under the temp path, named with a GUID so tests never share gateway
        /// files; Dispose deletes it.
        /// </summary>
        internal readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jaldabex-" + Guid.NewGuid().ToString("N"))).FullName;
        internal readonly List<string> Said = new List<string>();
        /// <summary>
        /// Holds DialogResult values for Yes/No boxes and path strings for file or folder dialogs,
        /// which Answer takes in order.
        /// </summary>
        internal readonly Queue<object> Answers = new Queue<object>();
        internal Panel Panel;
        Engine engine;

        static Ui()
        {
            // Climbs from the output folder until a directory holding "stubs" is found, and puts
            // that directory first on PATH so sc and netsh resolve to the stubs. TrimEnd is needed
            // because BaseDirectory ends in a slash: GetDirectoryName of "/a/bin/" gives "/a/bin",
            // not "/a".
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Fixed for the life of the Ui, so calling Start after Stop brings the engine back on the
        /// same port.
        /// </summary>
        readonly string port = FreePort().ToString();

        internal Ui(string state = null)
        {
            // Written before Start, so the file is in place when the engine starts.
            if (state != null) System.IO.File.WriteAllText(File("gateway-state.json"), state);
            Start();
        }

        /// <summary>
        /// Points the program at this gateway.
        /// </summary>
        internal void Use()
        {
            // These are statics, so whichever Ui called Use last decides where the client and the
            // program look.
            Wire.Data = Data;
            Wire.Port = port;
            // Child processes inherit these variables, so the sc and netsh records land in this
            // Ui's data folder, where Rules and the tests read them.
            Environment.SetEnvironmentVariable("NETSH_RULES", File("netsh.rules"));
            Environment.SetEnvironmentVariable("SC_STATE", File("sc"));
        }

        internal string File(string name) { return Path.Combine(Data, name); }

        internal static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the engine
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal void Start()
        {
            // Use runs first, so the Wire settings hold this Ui's folder and port when the engine
            // is created. Answering then blocks until the engine serves status.
            Use();
            engine = new Engine();
            engine.Start();
            Answering();
        }

        /// <summary>
        /// Each Start builds a new Engine, so Stop followed by Start restarts it.
        /// </summary>
        internal void Stop() { engine.Dispose(); }

        /// <summary>
        /// Calls the gateway off the panel's thread, as the panel does, and returns the result.
        /// </summary>
        internal static Dictionary<string, object> Call(string name, object data = null) { return Wire.Obj(Wire.Obj(Wire.Json.DeserializeObject(Task.Run(() => Wire.Call(name, data ?? new { })).Result))["result"]); }

        /// <summary>
        /// Waits until the gateway answers status.
        /// </summary>
        internal static void Answering()
        {
            // Up to 100 failures are swallowed, with 200 ms sleeps between tries, for about 20
            // seconds in all. The 101st exception reaches the caller because the filter no longer
            // matches.
            for (int i = 0; ; i++)
            {
                try { Call("status"); return; }
                catch (Exception) when (i < 100) { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Empty text when no rule file has been written yet.
        /// </summary>
        internal string Rules() { return System.IO.File.Exists(File("netsh.rules")) ? System.IO.File.ReadAllText(File("netsh.rules")) : ""; }

        /// <summary>
        /// Reads a private instance field of the Panel by name. A wrong name gives a null FieldInfo
        /// and so a NullReferenceException.
        /// </summary>
        internal T Get<T>(string field) { return (T)typeof(Panel).GetField(field, Private).GetValue(Panel); }

        internal string Text(string field) { return Get<Control>(field).Text; }

        internal void Type(string field, string text) { Get<Control>(field).Text = text; }

        /// <summary>
        /// One thread runs the message loop for every test, as Mono's Windows Forms keeps to one.
        /// </summary>
        static readonly SynchronizationContext loop = Loop();

        static SynchronizationContext Loop()
        {
            SynchronizationContext context = null;
            // The loop thread is STA and background, so it never keeps the test process alive. The
            // ready event makes Loop wait until that thread has assigned the context.
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Installed before the loop runs, as a program's first form installs it; else Mono's loop keeps a plain context.
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        }

        internal void Run(Func<Task> script, bool preview = false)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            // Called again so the statics point at this Ui even if another Ui changed them since.
            Use();
            // Everything posted runs on the loop thread. Because the context there is a
            // WindowsFormsSynchronizationContext, the script's awaits resume on that thread, so
            // the script can touch controls directly.
            loop.Post(delegate
            {
                Panel = new Panel(preview);
                // Every 100 ms the timer looks for newly opened dialogs. As a Forms timer it also
                // ticks while a modal dialog runs its own message loop.
                var answerer = new System.Windows.Forms.Timer { Interval = 100 };
                answerer.Tick += delegate { Answer(); };
                Panel.Shown += async delegate
                {
                    answerer.Start();
                    // Idle runs first, so the panel finishes what it started on showing before the
                    // script checks anything.
                    try { await Idle(); await script(); }
                    catch (Exception error) { failure = error; }
                    answerer.Dispose();
                    Panel.Close();
                    done.Set();
                };
                Panel.Show();
            }, null);
            // Waits at most one minute, and the failure message lists what the message boxes have
            // said so far.
            Assert.True(done.Wait(TimeSpan.FromMinutes(1)), "The panel did not finish after: " + string.Join(" | ", Said));
            // Rethrows on the test thread with the script's original stack trace.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Clicks the button with this text on its own page, and waits until the panel is idle.
        /// </summary>
        internal async Task Click(string text)
        {
            // Single throws when no button, or more than one, has this text.
            var button = All(Panel).OfType<Button>().Single(b => b.Text == text);
            // Walks up from the button and selects each enclosing TabPage in its TabControl. This
            // makes the button visible, since PerformClick does nothing on a button that cannot be
            // selected.
            for (Control control = button; control != null; control = control.Parent)
                if (control is TabPage) ((TabControl)control.Parent).SelectedTab = (TabPage)control;
            button.PerformClick();
            await Idle();
        }

        internal async Task Idle()
        {
            var busy = typeof(Panel).GetField("busy", Private);
            // Polls the panel's private busy flag every 50 ms and gives up after about 3000 polls,
            // some 150 seconds.
            for (int i = 0; (bool)busy.GetValue(Panel); i++)
            {
                if (i > 3000) throw new TimeoutException("The panel stayed busy.");
                await Task.Delay(50);
            }
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Depth-first over the whole tree, each control before its children.
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandchild in All(child)) yield return grandchild;
            }
        }

        /// <summary>
        /// Forms already handled. Add returns false for these, so a dialog that is still closing is
        /// not answered again on the next tick.
        /// </summary>
        readonly HashSet<Form> answered = new HashSet<Form>();

        void Answer()
        {
            // ToArray copies the list first, because setting DialogResult closes forms and so
            // changes OpenForms.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != Panel && f.Visible && answered.Add(f)).ToArray())
            {
                var type = form.GetType();
                // Mono's message box form keeps its text and buttons in private fields, which are
                // read here by name.
                if (type.Name == "MessageBoxForm")
                {
                    Said.Add((string)type.GetField("msgbox_text", Private).GetValue(form));
                    bool question = (MessageBoxButtons)type.GetField("msgbox_buttons", Private).GetValue(form) == MessageBoxButtons.YesNo;
                    // For example, with No at the head of Answers, a Yes/No box gets No and that
                    // entry is used up. With the queue empty or a path at its head, the box gets
                    // Yes and the queue is left alone. OK-only boxes always get OK.
                    form.DialogResult = !question ? DialogResult.OK : Answers.Count > 0 && Answers.Peek() is DialogResult ? (DialogResult)Answers.Dequeue() : DialogResult.Yes;
                    continue;
                }
                // Any other form is treated as a file or folder dialog. The head of the queue is
                // dequeued whatever it is, and if it is not a string, or the queue is empty, the
                // dialog is cancelled.
                var path = Answers.Count > 0 ? Answers.Dequeue() as string : null;
                if (path == null) { form.DialogResult = DialogResult.Cancel; continue; }
                // The form's owner field holds the dialog component. A folder dialog gets the path
                // set directly, while a file dialog gets it typed into its editable file-name
                // combo box.
                var dialog = type.GetField("owner", Private).GetValue(form);
                if (dialog is FolderBrowserDialog) typeof(FolderBrowserDialog).GetField("selectedPath", Private).SetValue(dialog, path);
                else All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                // The first Save, Open or OK button then confirms the choice.
                All(form).OfType<Button>().First(b => new[] { "Save", "Open", "OK" }.Contains(b.Text)).PerformClick();
            }
        }

        /// <summary>
        /// Runs the program as a user does, and returns its exit code.
        /// </summary>
        internal static int Program(string arguments)
        {
            // Reading both output streams asynchronously keeps the child from blocking on a full
            // pipe. A run longer than 60 seconds fails the test.
            using (var process = Wire.Run("mono", "\"" + Exe + "\" " + arguments))
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            Stop();
            // An IOException is ignored, so files that are still held open leave the folder behind
            // rather than failing the test.
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
