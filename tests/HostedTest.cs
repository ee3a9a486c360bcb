using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using ParentProgram;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmbeddedBrowserHost.Tests
{
    /// <summary>
    /// Runs the program's entry point from this folder before each test, as the parent program's stand-in does, and
    /// closes it after.
    /// </summary>
    public abstract class HostedTest : IDisposable
    {
        private readonly Thread program = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(CEFBrowserHostFrm).Assembly.Location));
        protected CEFBrowserHostFrm form;
        protected ChromiumWebBrowser browser;

        protected HostedTest()
        {
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            WaitFor(() => (form = Application.OpenForms.OfType<CEFBrowserHostFrm>().FirstOrDefault(f => f.IsHandleCreated)) != null
                && Run(() => Get<bool>(form, "browserInitialized") && Get<object>(form, "checkHeartbeatTimer") != null));
            browser = Get<ChromiumWebBrowser>(form, "_webBrowser");
        }

        /// <summary>Every test ends with the close request, which must end the program.</summary>
        public void Dispose()
        {
            Send("close");
            Assert.True(Exited(10000));
            // the program's timer outlives its window, and the next programs run in this same process
            Get<System.Timers.Timer>(form, "checkHeartbeatTimer").Dispose();
        }

        protected bool Exited(int milliseconds)
        {
            return program.Join(milliseconds);
        }

        /// <summary>Runs an action on the program's window thread.</summary>
        protected T Run<T>(Func<T> action)
        {
            return (T)form.Invoke(action);
        }

        /// <summary>Sends a request as the parent does; the task ends once the window has handled it.</summary>
        protected Task Send(string request)
        {
            return Task.Run(() => new ProgramWindow().Send(request));
        }

        /// <summary>Waits for a message box or save dialog, fills in the file name if given, clicks the button and returns the text.</summary>
        protected string Answer(string button, string fileName = null)
        {
            Form dialog = null;
            WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form)) != null);
            return (string)dialog.Invoke(new Func<string>(() =>
            {
                var controls = All(dialog).ToList();
                if (fileName != null)
                    controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                var text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                string shown = text != null ? (string)text.GetValue(dialog) : dialog.Text;
                controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
                return shown;
            }));
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        protected static void WaitFor(Func<bool> condition)
        {
            bool met = condition();
            for (int i = 0; i < 100 && !met; i++)
            {
                Thread.Sleep(100);
                met = condition();
            }
            Assert.True(met);
        }

        /// <summary>Keeps what the program writes on standard error from now on.</summary>
        protected StringWriter CaptureErrors()
        {
            var writer = new StringWriter();
            Console.SetError(writer);
            return writer;
        }

        /// <summary>Navigates to the address and waits until the page has loaded.</summary>
        protected void Load(string url)
        {
            Send("navigate " + url).Wait();
            WaitFor(() => Run(() => browser.Url == url && !browser.IsLoading));
        }

        /// <summary>Reads a private field or property.</summary>
        protected static T Get<T>(object owner, string name)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
            var field = owner.GetType().GetField(name, flags);
            return (T)(field != null ? field.GetValue(owner) : owner.GetType().GetProperty(name, flags).GetValue(owner));
        }
    }
}
