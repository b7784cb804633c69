using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxteNor.Tests
{
    /// <summary>
    /// A MainForm as Program makes it, on the one UI thread all tests share, driven through its
    /// named controls. Message boxes are found among the open forms and answered.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        private static readonly Control Host = StartUiThread();
        public readonly MainForm Form;

        public Window() { Form = Do(() => { MainForm f = new MainForm(); f.Show(); return f; }); }

        private static Control StartUiThread()
        {
            Control host = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            return host;
        }

        public static T Do<T>(Func<T> f) { return (T)Host.Invoke(f); }

        public T Get<T>(string name) where T : Control { return Do(() => (T)Form.Controls.Find(name, true)[0]); }

        public string Text(string name) { return Do(() => Get<Control>(name).Text); }

        public void Type(string name, string text) { Do(() => Get<Control>(name).Text = text); }

        /// <summary>Posted, as a click may open a modal box.</summary>
        public void Click(string name) { Host.BeginInvoke((Action)(() => Get<Button>(name).PerformClick())); }

        public void WaitFor(string name, string text)
        {
            Until(() => Text(name) == text, 40);
            Assert.Equal(text, Text(name));
        }

        /// <summary>Answers the message box with this title and returns its text.</summary>
        public string Answer(string title, DialogResult result)
        {
            Form box = null;
            Until(() => (box = Do(() => Find(title))) != null, 40);
            Assert.NotNull(box);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            Do(() => box.DialogResult = result);
            // Mono ignores a close that comes before the modal loop has let go of the window.
            Until(() => Do(() => !box.Visible && (Form.IsDisposed || Form.Enabled || OtherBox(box))), 10);
            return text;
        }

        /// <summary>Closes the text dialog with this title and returns its text.</summary>
        public string Dialog(string title)
        {
            Form dialog = null;
            Until(() => (dialog = Do(() => Find(title))) != null, 10);
            Assert.NotNull(dialog);
            return Do(() => { string text = dialog.Controls.Find("text", true)[0].Text; dialog.Close(); return text; });
        }

        public void Close() { Host.BeginInvoke((Action)(() => Form.Close())); }

        public void Dispose()
        {
            if (Do(() => Form.IsDisposed)) { return; }
            Close();
            if (Until(() => Do(() => Find(Strings.ConfirmExitTitle)) != null || Do(() => Form.IsDisposed), 5) && !Do(() => Form.IsDisposed))
            {
                Answer(Strings.ConfirmExitTitle, DialogResult.Yes);
            }
            Until(() => Do(() => Form.IsDisposed), 20);
        }

        private static Form Find(string title)
        {
            foreach (Form f in Application.OpenForms) { if (f.Text == title) { return f; } }
            return null;
        }

        private static bool OtherBox(Form box)
        {
            foreach (Form f in Application.OpenForms) { if (f != box && f.Visible && f.GetType() == box.GetType()) { return true; } }
            return false;
        }

        public static bool Until(Func<bool> done, int seconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { if (DateTime.UtcNow > deadline) { return false; } Thread.Sleep(50); }
            return true;
        }
    }
}
