/*
 * Drives the hosted browser program through text commands and checks how it handles navigation. A
 * photo address is expected to be stopped with a notice and sent to the maps page instead. Popups
 * are expected to load in the same browser control. Downloads are first saved where a dialog
 * chooses, then, after cloudDownload is turned on, saved straight to the user's Downloads folder.
 */
using System;
using System.IO;
using CefSharp.WinForms;
using Xunit;

namespace EmbeddedBrowserHost.Tests
{
    public class NavigationTests : HostedTest
    {
        [Fact]
        public void StreetViewIsStoppedForTheMapsPage()
        {
            // The dialog is answered before waiting on the navigate command, and its text must
            // start with the notice.
            var navigate = Send("navigate https://lh3.ggpht.com/p/photo");
            Assert.StartsWith("Google Maps Street View is not supported", Answer("OK"));
            navigate.Wait();
            Assert.Equal("https://maps.google.com", Run(() => browser.Url));
        }

        [Fact]
        public void PopupsOpenInTheSameBrowser()
        {
            using (var server = new TestServer())
            {
                // In CefSharp, OnBeforePopup returning true cancels the popup; the test then
                // expects its address in this same control, and the request count shows the page
                // really was fetched.
                Assert.True(Run(() => browser.LifeSpanHandler.OnBeforePopup(browser, browser, browser, server.Url)));
                Assert.Equal(server.Url, Run(() => browser.Url));
                WaitFor(() => server.Requests == 1);
            }
        }

        [Fact]
        public void DownloadsAskWhereOrSaveToDownloadsWithCloudDownload()
        {
            // A fresh GUID name per run keeps files left by earlier runs from satisfying the
            // File.Exists checks.
            string name = Guid.NewGuid() + ".txt";
            string chosen = Path.Combine(Path.GetTempPath(), name);
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name);
            using (var server = new TestServer("attachment; filename=" + name))
            {
                Send("navigate " + server.Url).Wait();
                Answer("Save", chosen);
                WaitFor(() => File.Exists(chosen));
                // With cloudDownload on, the second navigation gets no dialog answer, so the file
                // has to land in Downloads by itself.
                Send("cloudDownload true").Wait();
                Send("navigate " + server.Url).Wait();
                WaitFor(() => File.Exists(downloads));
                Assert.Contains("Test page", File.ReadAllText(downloads));
                File.Delete(chosen);
                File.Delete(downloads);
            }
        }
    }
}
