// Stand-in for the parent program, which starts EmbeddedBrowserHost for its own window and gives it its orders as
// WM_COPYDATA messages. Mono has no window messages between processes, so this runs the program's entry point in
// this process, in an application domain of the program's own folder and App.config, and hands each line read on
// standard input to the program window's WndProc, on the window's thread, as one WM_COPYDATA message.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EmbeddedBrowserShared;

namespace ParentProgram
{
    public static class Program
    {
        /// <summary>Runs Program.Main of the given EmbeddedBrowserHost.exe on an STA thread, and sends it each line read.</summary>
        static void Main(string[] args)
        {
            string exePath = Path.GetFullPath(args.Length > 0 ? args[0] : "EmbeddedBrowserHost.exe");
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exePath), ConfigurationFile = exePath + ".config" };
            var domain = AppDomain.CreateDomain("EmbeddedBrowserHost", null, setup);
            var program = new Thread(() => domain.ExecuteAssemblyByName(AssemblyName.GetAssemblyName(exePath)));
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            var window = (ProgramWindow)domain.CreateInstanceFromAndUnwrap(typeof(ProgramWindow).Assembly.Location, typeof(ProgramWindow).FullName);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // a request waits for the window, as the parent's messages do
                while (program.IsAlive && !window.Send(line))
                    Thread.Sleep(100);
            }
            program.Join();
        }
    }

    /// <summary>Lives in the program's application domain, where its window is.</summary>
    public class ProgramWindow : MarshalByRefObject
    {
        /// <summary>Hands the request to the window's WndProc, and returns once it is handled; false while there is no window.</summary>
        public bool Send(string request)
        {
            Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (form == null || !form.IsHandleCreated)
                return false;
            form.Invoke(new Action(() =>
            {
                var cds = new Win32.CopyDataStruct { dwData = (IntPtr)1, cbData = (request.Length + 1) * 2, lpData = Marshal.StringToHGlobalUni(request) };
                IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
                Marshal.StructureToPtr(cds, lParam, false);
                // the sender's window goes in wParam: this stand-in has none
                object[] message = { Message.Create(form.Handle, Win32.WM_COPYDATA, IntPtr.Zero, lParam) };
                typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, message);
                Marshal.FreeHGlobal(lParam);
                Marshal.FreeHGlobal(cds.lpData);
            }));
            return true;
        }
    }
}
