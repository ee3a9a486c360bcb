/*
 * Drives the program's keyboard handler through the browser control's KeyboardHandler, on the
 * window thread by way of Run, and checks what its shortcuts do: clipboard, zoom level, a print
 * line on standard error, and a message box from the form's own key handling.
 */
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace EmbeddedBrowserHost.Tests
{
    public class KeyboardTests : HostedTest
    {
        /// <summary>Gives the browser's keyboard handler a key down and a key up with Ctrl held, as Chromium does.</summary>
        private void CtrlKey(int windowsKeyCode)
        {
            // A key down then a key up, both with ControlDown and not as system keys; the
            // handler's results are dropped.
            foreach (var type in new[] { KeyType.RawKeyDown, KeyType.KeyUp })
                Run(() => browser.KeyboardHandler.OnKeyEvent(browser, browser, type, windowsKeyCode, 0, CefEventFlags.ControlDown, false));
        }

        [Fact]
        public void ShortcutsGiveTheirRequests()
        {
            using (var server = new TestServer())
            {
                Load(server.Url);
                // Capturing only after the load keeps the expected standard error text down to the
                // single print line.
                var errors = CaptureErrors();
                CtrlKey(85);
                Assert.Equal(server.Url, Run(() => Clipboard.GetText()));
                CtrlKey(187);
                Assert.Equal(-0.5, Run(() => browser.GetZoomLevel()), 6);
                CtrlKey(189);
                Assert.Equal(-0.9, Run(() => browser.GetZoomLevel()), 6);
                CtrlKey(80);
                Assert.Equal("Print " + server.Url + "\n", errors.ToString());
            }
        }

        private class KeyFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                // Returning true swallows every WM_KEYDOWN that reaches the application's message
                // filters.
                return m.Msg == 0x100;
            }
        }

        private bool PreKey(Keys key)
        {
            bool shortcut = false;
            return Run(() => browser.KeyboardHandler.OnPreKeyEvent(browser, browser, KeyType.RawKeyDown, (int)key, 0, CefEventFlags.None, false, ref shortcut));
        }

        [Fact]
        public void KeysButTabAndArrowsGoThroughWinFormsPreprocessing()
        {
            var filter = new KeyFilter();
            Run(() => { Application.AddMessageFilter(filter); return true; });
            // Tab must not count as handled even while the filter swallows key downs, A must, and
            // after the filter is removed A must not.
            Assert.False(PreKey(Keys.Tab));
            Assert.True(PreKey(Keys.A));
            Run(() => { Application.RemoveMessageFilter(filter); return true; });
            Assert.False(PreKey(Keys.A));
        }

        [Fact]
        public void CtrlAltShiftPShowsTheCurrentDirectory()
        {
            var keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            // The message box blocks the window thread until Answer clicks OK, so the key press
            // runs on a task and is waited for only afterwards.
            var press = Task.Run(() => Run(() => keyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.Control | Keys.Alt | Keys.Shift | Keys.P) })));
            // BaseDirectory is trimmed of a trailing slash before it is compared with the shown
            // text.
            Assert.Equal("Current directory value is " + System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), Answer("OK"));
            press.Wait();
        }
    }
}
