/*
 * Drives one MainForm from test threads by marshalling every call onto a single background STA
 * thread that runs its own message loop. The static marshal control is created once, when the
 * class is first used, and all drivers share it, which is why test parallelization is turned off.
 * Each driver first saves the welcome choice, then builds and shows its form on that thread.
 * Helpers read and set private controls by field name through reflection, and polling helpers wait
 * for results that arrive later, such as status text or dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoTec.Tests
{
    /// <summary>Shows one MainForm on the UI thread that all tests share, and reaches its controls.</summary>
    sealed class FormDriver : IDisposable
    {
        /// <summary>
        /// Built once for the whole process; its handle ties Invoke and BeginInvoke to the UI
        /// thread started below.
        /// </summary>
        static readonly Control marshal = StartUiThread();
        public readonly MainForm Form;

        static Control StartUiThread()
        {
            // settings.ini goes to a folder of the tests' own; each driver writes the welcome choice it needs.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "communication-assistant-tests"));
            Control control = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            // The control gets its handle before Run starts the loop, so Invoke has a window to
            // post to; Set lets the caller continue only after that.
            Thread thread = new Thread(() => { control = new Control(); control.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // If the thread is not ready within 10 s, null is returned and the first Invoke fails.
            ready.WaitOne(10000);
            return control;
        }

        public FormDriver(bool welcome = false)
        {
            // Saved before the form is built so the new form reads the intended choice: welcome
            // true saves "not suppressed", so the dialog shows.
            WelcomeSettings.TrySave(!welcome);
            Form = On(() => { MainForm form = new MainForm(); form.Show(); return form; });
        }

        public T On<T>(Func<T> func) { return (T)marshal.Invoke(func); }
        public void Do(Action action) { marshal.Invoke(action); }
        /// <summary>
        /// BeginInvoke does not wait, so clicks that open a modal dialog go through here; Invoke
        /// would block until the dialog closed.
        /// </summary>
        public void Post(Action action) { marshal.BeginInvoke(action); }
        /// <summary>
        /// Reads a private instance field by its exact name; a misspelled name gets null from
        /// GetField and then a NullReferenceException.
        /// </summary>
        public T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
        public string Status { get { return On(() => Get<ToolStripStatusLabel>("statusText").Text); } }
        public string Text(string field) { return On(() => Get<Control>(field).Text); }

        public void Tab(string tab) { Do(() => Get<TabControl>("tabs").SelectedTab = Get<TabPage>(tab)); }
        public void Click(string tab, string button) { Tab(tab); Do(() => Get<Button>(button).PerformClick()); }
        public void Set(string field, object value)
        {
            Do(() =>
            {
                object control = Get<object>(field);
                // A ComboBox takes an int as its selected index; any other value falls through to
                // Text and must be a string.
                if (control is NumericUpDown number) number.Value = Convert.ToDecimal(value);
                else if (control is ComboBox combo && value is int index) combo.SelectedIndex = index;
                else if (control is CheckBox check) check.Checked = (bool)value;
                else ((Control)control).Text = (string)value;
            });
        }

        /// <summary>Opens the given serial port with the form's own controls, at 9600 and the given parity.</summary>
        public void OpenPort(string name, string parity)
        {
            Do(() =>
            {
                Get<ComboBox>("portList").SelectedItem = name;
                Get<ComboBox>("parityList").SelectedItem = parity;
            });
            Click("serialTab", "openButton");
        }

        /// <summary>The first form other than MainForm that is open, e.g. a modal dialog.</summary>
        public Form Dialog() { return On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Visible)); }

        /// <summary>Clicks the button with the given text on the open dialog, once it is there.</summary>
        public void Answer(string button)
        {
            // Dialog is read again after the wait because the form found while polling is not
            // kept.
            Assert.True(WaitFor(() => Dialog() != null), "no dialog opened");
            Form dialog = Dialog();
            Do(() => Find<Button>(dialog).First(b => b.Text == button).PerformClick());
            // Waits until the visible dialog differs from the one clicked, whether it closed or
            // another took its place.
            Assert.True(WaitFor(() => Dialog() != dialog), "dialog stayed open");
        }

        public static System.Collections.Generic.IEnumerable<T> Find<T>(Control parent) where T : Control
        {
            // Depth-first: each child is yielded before its own descendants.
            foreach (Control child in parent.Controls)
            {
                if (child is T match) yield return match;
                foreach (T inner in Find<T>(child)) yield return inner;
            }
        }

        public string[] Column(string grid, int column)
        {
            // Convert.ToString turns an empty cell into an empty string, so the array keeps one
            // entry per row.
            return On(() => Get<DataGridView>(grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray());
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Polls every 50 ms and checks once more at the deadline, so a condition that turns
            // true right at the end still counts.
            while (clock.ElapsedMilliseconds < milliseconds) { if (condition()) return true; Thread.Sleep(50); }
            return condition();
        }

        public void WaitStatus(string part, int milliseconds = 5000) { Assert.True(WaitFor(() => Status.Contains(part), milliseconds), "status: " + Status); }

        public void Dispose() { Do(() => Form.Close()); }
    }
}
