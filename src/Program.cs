using System;
using System.Windows.Forms;

namespace EmbeddedBrowserHost
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Any startup or run-time exception that reaches here is shown before the process
            // ends.
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new CEFBrowserHostFrm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Embedded browser exception in Main: " + ex.Message);
            }
        }
    }
}
