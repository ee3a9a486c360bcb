/*
 * Exercises the hosted program's request commands against a local TestServer: loading status and
 * zoom, printing while a page loads, script and DevTools calls, zoom steps, PDF and HTML saves,
 * reloads, clipboard copy, a failure message and the heartbeat-driven exit. TestServer counts
 * every request it receives and can hold its answers, so a test can watch the program mid-load,
 * then release it and wait on the request count or on UI text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CefSharp.WinForms;
using Xunit;

namespace EmbeddedBrowserHost.Tests
{
    public class RequestTests : HostedTest
    {
        [Fact]
        public void LoadingShowsInStatusStripAndEndsWithZoomSet()
        {
            using (var server = new TestServer())
            {
                // Holding the answer keeps the page loading long enough for the status label to be
                // seen reading "Page loading"; after release it must go back to empty.
                server.Hold = true;
                Send("navigate " + server.Url).Wait();
                WaitFor(() => Run(() => Get<ToolStripStatusLabel>(form, "toolStripStatusLabel1").Text) == "Page loading");
                server.Release();
                WaitFor(() => Run(() => Get<ToolStripStatusLabel>(form, "toolStripStatusLabel1").Text) == "");
                // Once loading ends the page sits at zoom level -0.9, which is where the zoom test
                // starts stepping from.
                Assert.Equal(-0.9, Run(() => browser.GetZoomLevel()));
            }
        }

        [Fact]
        public void PrintAsksFirstWhileLoadingAndScriptAndDevToolsReachTheBrowser()
        {
            using (var server = new TestServer())
            {
                var errors = CaptureErrors();
                server.Hold = true;
                Send("navigate " + server.Url).Wait();
                // The print command is sent while the page is still held, so it must ask first;
                // answering "No" lets it finish without printing.
                var print = Send("print");
                Assert.Contains("still loading", Answer("No"));
                print.Wait();
                server.Release();
                Load(server.Url);
                Send("print").Wait();
                Send("ExecJSFunc alert(1)").Wait();
                Send("devTools").Wait();
                // Each of the three commands is expected as one line of the captured error text,
                // in the order sent, and the declined print adds no line.
                Assert.Equal("Print " + server.Url + "\nExecuteScriptAsync  alert(1)\nShowDevTools " + server.Url + "\n", errors.ToString());
            }
        }

        [Fact]
        public void ZoomRequestsChangeTheZoomLevel()
        {
            using (var server = new TestServer())
            {
                Load(server.Url);
                // Each step names a command and the level expected after it: from -0.9, zoomIn
                // gives -0.5, zoomOut returns to -0.9, zoomInAsync gives -0.5 again and zoom100
                // gives 0.
                foreach (var step in new[] { "zoomIn -0.5", "zoomOut -0.9", "zoomInAsync -0.5", "zoom100 0" })
                {
                    Send(step.Split(' ')[0]).Wait();
                    // The comparison uses 6 decimal places, so small floating-point drift in the
                    // level still passes.
                    Assert.Equal(double.Parse(step.Split(' ')[1]), Run(() => browser.GetZoomLevel()), 6);
                }
            }
        }

        [Fact]
        public void SavesWriteThePageAndOpenOnePdfASecond()
        {
            using (var server = new TestServer())
            {
                Load(server.Url);
                // Both paths share one GUID-based stem in the temp folder, differing only in
                // extension.
                string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf"), html = Path.ChangeExtension(pdf, ".html");
                var save = Send("saveAsPdf");
                Answer("Save", pdf);
                save.Wait();
                Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
                Assert.Contains(server.Url, File.ReadAllText(pdf));
                save = Send("saveAsHtml");
                Answer("Save", html);
                save.Wait();
                Assert.Contains("Test page", File.ReadAllText(html));
                File.Delete(pdf);
                File.Delete(html);
                // Listing the matching files before the command lets Except isolate the new one,
                // and Single fails if none or more than one appeared.
                var before = Directory.GetFiles(Path.GetTempPath(), "download_print_*.pdf");
                Thread.Sleep(1000);
                var open = Send("saveAndLoadPdf");
                Assert.StartsWith("Embedded browser exception in PDF_Print", Answer("OK")); // Mono here opens no file
                open.Wait();
                // The first saveAndLoadPdf ends in the exception dialog; only this second call is
                // expected to write the file.
                Send("saveAndLoadPdf").Wait();
                string opened = Directory.GetFiles(Path.GetTempPath(), "download_print_*.pdf").Except(before).Single();
                Assert.Contains(server.Url, File.ReadAllText(opened));
                File.Delete(opened);
            }
        }

        [Fact]
        public void ReloadsFetchThePageAgain()
        {
            using (var server = new TestServer())
            {
                Load(server.Url);
                Send("reload").Wait();
                // Load made request 1, so reload must bring the count to 2 and hardReload to 3.
                WaitFor(() => server.Requests == 2);
                Send("hardReload").Wait();
                WaitFor(() => server.Requests == 3);
            }
        }

        [Fact]
        public void CopyUrlPutsTheAddressOnTheClipboard()
        {
            using (var server = new TestServer())
            {
                Load(server.Url);
                Send("copyUrl").Wait();
                Assert.Equal(server.Url, Run(() => Clipboard.GetText()));
            }
        }

        [Fact]
        public void FailedRequestSaysSo()
        {
            // No page has been loaded in this test, so the save cannot proceed and must report the
            // failure.
            var save = Send("saveAsPdf");
            Assert.StartsWith("Unable to process your request", Answer("OK"));
            save.Wait();
        }

        [Fact]
        public void ProgramExitsOnlyWhenHeartbeatsStop()
        {
            // The threshold is a private static field, reached by reflection and lowered to 1500
            // with the check timer at 100 ms so the test runs in seconds.
            var threshold = typeof(CEFBrowserHostFrm).GetField("HEARTBEAT_THRESHOLD", BindingFlags.NonPublic | BindingFlags.Static);
            threshold.SetValue(null, 1500);
            Get<System.Timers.Timer>(form, "checkHeartbeatTimer").Interval = 100;
            // Heartbeats 300 ms apart for about 3 s never leave a gap near 1500, so the program
            // must still be running; once they stop it must exit within 5000 ms.
            for (int i = 0; i < 10; i++)
            {
                Send("heartbeat").Wait();
                Thread.Sleep(300);
            }
            Assert.False(Exited(0));
            Assert.True(Exited(5000));
            // The field is static, so it is set back to 1800000 for the tests that follow.
            threshold.SetValue(null, 1800000);
        }
    }

    /// <summary>Serves a small page on this machine, holding its answers back while Hold is set.</summary>
    public class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Created signalled, so answers go out at once unless Hold is set.
        /// </summary>
        private readonly ManualResetEvent released = new ManualResetEvent(true);
        public string Url;
        /// <summary>
        /// Incremented with Interlocked on the listener thread and read by tests on other threads.
        /// </summary>
        public int Requests;

        public TestServer(string disposition = null)
        {
            // Binding port 0 lets the system pick a free port; the socket is stopped right away so
            // HttpListener can take that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port + "/page.html";
            socket.Stop();
            // HttpListener prefixes must end with a slash, so the page name is cut off, leaving
            // the base address.
            listener.Prefixes.Add(Url.Replace("page.html", ""));
            listener.Start();
            // A background thread, so a listener still waiting does not keep the test process
            // alive.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // Once the listener is closed GetContext throws; the empty catch swallows
                        // that and the loop ends because IsListening is then false.
                        var context = listener.GetContext();
                        // The count rises before the wait, so a held request already counts while
                        // its answer is blocked.
                        Interlocked.Increment(ref Requests);
                        released.WaitOne();
                        if (disposition != null)
                            context.Response.AddHeader("Content-Disposition", disposition);
                        var body = System.Text.Encoding.UTF8.GetBytes("<html><body>Test page</body></html>");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public bool Hold
        {
            // Setter only: true resets the event so every handler blocks in WaitOne, false sets it
            // and lets them all answer.
            set { if (value) released.Reset(); else released.Set(); }
        }

        public void Release()
        {
            Hold = false;
        }

        public void Dispose()
        {
            // Releasing first lets a handler blocked in WaitOne finish before the listener closes.
            Release();
            listener.Close();
        }
    }
}
