/*
 * Calls the program's context-menu handler directly, on the window thread, with a recording model
 * and parameters of its own, and checks the items it builds, the requests its commands give and
 * that the built-in Reload is left to the browser. Calling the handler directly skips the
 * control's own menu, so no built-in command runs unless the handler runs it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace EmbeddedBrowserHost.Tests
{
    public class MenuTests : HostedTest
    {
        private class Model : IMenuModel
        {
            /// <summary>
            /// The model starts with a "built-in" entry, which the expected lists lack, so the
            /// handler must Clear it before adding; AddItem(101, "View page source") records "101
            /// View page source".
            /// </summary>
            public List<string> Labels = new List<string> { "built-in" };

            public void Clear()
            {
                Labels.Clear();
            }

            public void AddItem(CefMenuCommand commandId, string label)
            {
                Labels.Add((int)commandId + " " + label);
            }
        }

        private class Params : IContextMenuParams
        {
            public string SourceUrl { get; set; }
            /// <summary>
            /// Any given SourceUrl counts as an image here, so Menu(null) is the case with no
            /// image.
            /// </summary>
            public bool HasImageContents { get { return SourceUrl != null; } }
        }

        private string Menu(string image)
        {
            var model = new Model();
            Run(() => { browser.MenuHandler.OnBeforeContextMenu(browser, browser, browser, new Params { SourceUrl = image }, model); return true; });
            return string.Join("|", model.Labels);
        }

        private bool Command(int command, string image = null)
        {
            return Run(() => browser.MenuHandler.OnContextMenuCommand(browser, browser, browser, new Params { SourceUrl = image }, (CefMenuCommand)command, CefEventFlags.None));
        }

        [Fact]
        public void MenuOffersItsCommandsAndCopyImageOverImages()
        {
            string menu = "101 View page source|100 Reload (Ctrl-R)|26502 Save to PDF (Ctrl-S)|26504 Save + Open PDF (Print/View) (Ctrl-O)|26503 Native Print (Ctrl-P)"
                + "|26501 Save to HTML (Ctrl-H)|26505 Copy URL to Clipboard (Ctrl-U)|26506 Send to local (Ctrl-L)|26507 Full Reload (Hard reload)"
                + "|26508 Debug (Chrome Dev Tools)|26510 Zoom In (Ctrl +)|26511 Zoom Out (Ctrl -)";
            Assert.Equal(menu, Menu(null));
            // With an image source the list must be the same, with "26509 Copy image" appended at
            // the end.
            Assert.Equal(menu + "|26509 Copy image", Menu("data:image/png;base64,"));
        }

        [Fact]
        public void CommandsGiveTheirRequestsAndLeaveBuiltInOnesToTheBrowser()
        {
            using (var server = new TestServer())
            {
                Load(server.Url);
                var errors = CaptureErrors();
                // A false return is expected here even though the command acts, by putting the
                // address on the clipboard.
                Assert.False(Command(26505));
                Assert.Equal(server.Url, Run(() => Clipboard.GetText()));
                Command(26510);
                Assert.Equal(-0.5, Run(() => browser.GetZoomLevel()), 6);
                Command(26511);
                Assert.Equal(-0.9, Run(() => browser.GetZoomLevel()), 6);
                Command(26503);
                Command(26508);
                Assert.Equal("Print " + server.Url + "\nShowDevTools " + server.Url + "\n", errors.ToString());
                Command(26507);
                // The page's load made the first request, so two means the full reload fetched
                // again; WaitFor covers the fetch running on a worker task.
                WaitFor(() => server.Requests == 2);
                Assert.False(Command((int)CefMenuCommand.Reload));
                // Still two: the handler neither reloads for the built-in command nor returns true
                // for it.
                Assert.Equal(2, server.Requests);
            }
        }

        [Fact]
        public void CopyImagePutsAJpegDataUrlsPictureOnTheClipboard()
        {
            var jpeg = new MemoryStream();
            new Bitmap(3, 2).Save(jpeg, ImageFormat.Jpeg);
            // The same JPEG bytes are sent once labeled image/png and once image/jpeg, so only the
            // label differs between the two commands.
            string base64 = ";base64," + Convert.ToBase64String(jpeg.ToArray());
            Command(26509, "data:image/png" + base64);
            Assert.False(Run(() => Clipboard.ContainsImage()));
            Command(26509, "data:image/jpeg" + base64);
            Assert.True(Run(() => Clipboard.ContainsImage()));
        }
    }
}
