/*
 * Checks the hosted program's startup when a CEF file sits in its base directory. A field
 * initializer writes an empty CefSharp.Core.dll there before the program starts. The test then
 * expects a dialog reporting the file, the file deleted, the browser and status strip visible, and
 * the browser assembly loaded from a directory named CEF.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CefSharp.WinForms;
using Xunit;

namespace EmbeddedBrowserHost.Tests
{
    public class StartTests : HostedTest
    {
        private static readonly string StrayFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.Core.dll");

        // field initializers run before the base constructor starts the program
        private readonly bool strayWritten = Write(StrayFile);

        private static bool Write(string path)
        {
            // An empty file is enough because only its presence is checked; returning true lets
            // the call sit in a field initializer.
            File.WriteAllText(path, "");
            return true;
        }

        [Fact]
        public void StartShowsBrowserDeletesStrayCefFilesAndReportsThem()
        {
            Assert.Contains("contained one or more CEF files that should be in a subdirectory", Answer("OK"));
            Assert.False(File.Exists(StrayFile));
            Assert.True(Run(() => browser.Visible && Get<StatusStrip>(form, "statusStrip1").Visible));
            Assert.Equal("CEF", new DirectoryInfo(Path.GetDirectoryName(browser.GetType().Assembly.Location)).Name);
        }
    }
}
