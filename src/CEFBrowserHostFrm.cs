/*
 * Hosts a Chromium browser in a Windows Forms window that another process drives by sending text
 * commands as WM_COPYDATA messages. WndProc unpacks each message into a string and hands it to
 * ProcessHostedRequest, which dispatches on the leading keyword to navigate, run script, print,
 * save, zoom, reload or shut down. Startup runs in a fixed order: the constructor hooks assembly
 * resolution, then the Load handler hides the form and removes stray CefSharp assemblies from the
 * program folder. LoadForm then initializes CEF, builds the browser and its handlers, and starts a
 * heartbeat timer. Problems found during startup are gathered in a shared buffer and shown once
 * the form is up. If heartbeats stop arriving for the threshold period, the timer disposes the
 * browser and exits the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using EmbeddedBrowserShared;
using System.Runtime.CompilerServices;
using System.Net;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Timers;

namespace EmbeddedBrowserHost
{
    public partial class CEFBrowserHostFrm : Form
    {
        #region Member Variables
        /// <summary>
        /// Collects startup problems from ValidateCEFDirectoryStructure and LoadForm, so the Load
        /// handler can report them together in one message box instead of failing at the first one.
        /// </summary>
        private StringBuilder _errorsUponStartup { get; set; }
        /// <summary>
        /// Created in LoadForm and stays null if CEF initialization throws, so request branches
        /// that use it without a null check end up in ProcessHostedRequest's catch.
        /// </summary>
        private ChromiumWebBrowser _webBrowser { get; set; }
        /// <summary>
        /// Window handle of the process that sends commands. It is filled from the WParam of
        /// incoming WM_COPYDATA messages and used as the target when SendMessageToInterop replies.
        /// </summary>
        public IntPtr parentHandle;

        /// <summary>
        /// Set once by Browser_InitializedEvent. The navigate and ExecJSFunc requests poll it every
        /// 100 ms, so they never call into the browser before the underlying CEF browser exists.
        /// </summary>
        private bool browserInitialized = false;
        //for performance improvement of invoking this program from Connexion
        Stopwatch lastPdfLaunch = Stopwatch.StartNew();

        //a timer and a field representing the last heartbeat received by the host
        //this is purely to make sure that if Connexion crashes without first closing the host, it'll shut down itself
        DateTime lastHeartbeat;
        /// <summary>
        /// With a 30000 ms interval and a 1800000 ms threshold, a host whose last heartbeat was at
        /// time T shuts down on the first tick at or after T plus 30 minutes, so at most about 30
        /// seconds late.
        /// </summary>
        private System.Timers.Timer checkHeartbeatTimer;
        /// <summary>
        /// Set while _webBrowser_AddressChanged redirects away from the blocked address, so the
        /// navigation that the redirect starts does not re-enter the same rejection branch.
        /// </summary>
        static bool isRejectingStreetView = false;

        //how often we'll check for the last heartbeat to be within the timeframe
        static int CHECK_HEARTBEAT_INTERVAL = 30000;
        //the amount of time we'll tolerate the lack of a heartbeat before automatically exiting the host
        static int HEARTBEAT_THRESHOLD = 1800000;

        #endregion Member Variables


        #region Constructor/Launch
        /// <summary>
        /// Registers the assembly resolver before any CefSharp type is needed, because the CefSharp
        /// assemblies are expected in the CEF subfolder rather than beside the executable. LoadForm
        /// is only compiled and run later, in the Load handler.
        /// </summary>
        public CEFBrowserHostFrm()
        {
            try
            {
                InitializeComponent();
                _errorsUponStartup = new StringBuilder();

                //whenever we are asked to load a new assembly, let's look for specific assemblies before we fail out
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }
            catch (Exception ex)
            {
                // Failures here are shown but not rethrown, so the form can still be created and
                // loaded.
                MessageBox.Show("Embedded browser exception in CEFBrowserHostFrm: " + ex.Message);
            }
        }

        private void CheckMemoryFootprint(object state)
        {
        }

        /// <summary>
        /// Sends Message back to the window at parentHandle as a WM_COPYDATA block of UTF-16 text.
        /// It returns true, or shows the error and returns false if marshalling or the call throws.
        /// </summary>
        public bool SendMessageToInterop(string Message)
        {
            try
            { 
                Win32.CopyDataStruct cds = new Win32.CopyDataStruct();
                // Byte count for UTF-16 is two bytes per character plus room for one more
                // character as the terminating null; for example "ok" gives (2 + 1) * 2 = 6 bytes.
                cds.cbData = (Message.Length + 1) * 2;
                cds.lpData = Win32.LocalAlloc(0x40, cds.cbData);
                System.Runtime.InteropServices.Marshal.Copy(Message.ToCharArray(), 0, cds.lpData, Message.Length);
                cds.dwData = (IntPtr)1;

                // SendMessage is synchronous and returns only after the receiving window has
                // handled the message, which is why the buffer can be freed on the next line.
                Win32.SendMessage(parentHandle, Win32.WM_COPYDATA, this.Handle, ref cds);
                Win32.LocalFree(cds.lpData);
                return true;
            }
            catch(Exception ex)
            { 
                MessageBox.Show("Failed to send the message to the control: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Catches WM_COPYDATA from the controlling process and turns its payload into a command
        /// string for ProcessHostedRequest. Every other message goes to the base form handler so
        /// normal window behaviour continues.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            //intercepts the incoming message from the unmanaged side and sends to our own process request method
            try
            {
                switch (m.Msg)
                {
                    case Win32.WM_COPYDATA:
                        //About to transport data, get parent handle and recv that data
                        Win32.CopyDataStruct cds = (Win32.CopyDataStruct)m.GetLParam(typeof(Win32.CopyDataStruct));

                        // WParam carries the sending window's handle, and a message this form sent
                        // to itself is not taken as coming from the parent.
                        if (this.Handle != m.WParam)
                        {
                            //record the parent handle sometime, I'm not sure that we use it much
                            parentHandle = m.WParam;
                        }

                        // Reads UTF-16 characters up to the first null, matching the layout
                        // SendMessageToInterop produces.
                        string str = Marshal.PtrToStringUni(cds.lpData);

                        // Runs on the form's thread. Because ProcessHostedRequest is async void,
                        // WndProc returns as soon as the request reaches its first await, for
                        // example while a navigate waits for browser initialization.
                        ProcessHostedRequest(str);
                        break;
                    default:
                        base.WndProc(ref m);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported and swallowed so the message loop keeps running.
                MessageBox.Show("A problem was encountered: " + ex.Message);
            }
        }

        /// <summary>
        /// The window stays fully transparent while the folder is checked and the browser is built.
        /// LoadForm sets opacity back to 1 whether it succeeds or fails.
        /// </summary>
        private void CEFBrowserHostFrm_Load(object sender, EventArgs e)
        {
            try
            {
                this.Opacity = 0;
                // Must run before LoadForm, so CefSharp assemblies in the program folder are
                // removed before the first CefSharp type is loaded and resolution goes through
                // CurrentDomain_AssemblyResolve.
                ValidateCEFDirectoryStructure();
                LoadForm();

                //report anything that went wrong during startup once the form is up
                if (!string.IsNullOrEmpty(_errorsUponStartup.ToString()))
                {
                    // The report runs on a worker task after a 500 ms pause, so the Load handler
                    // can return and the form can finish showing first. The buffer is cleared
                    // after reading so the same errors are not shown twice.
                    Task.Factory.StartNew(() =>
                    {
                        Thread.Sleep(500);
                        string errors = _errorsUponStartup.ToString();
                        _errorsUponStartup.Clear();
                        MessageBox.Show("The following errors were encountered during startup: " + errors);
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Embedded browser exception in CEFBrowserHostFrm_Load: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes the browser when the form closes; _webBrowser is null if LoadForm failed before
        /// creating it.
        /// </summary>
        private void CEFBrowserHostFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                if(_webBrowser != null)
                    _webBrowser.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Embedded browser exception in CEFBrowserHostFrm_FormClosed: " + ex.Message);
            }
        }

        /// <summary>
        /// NoInlining keeps this method's body, which references CefSharp types, from being
        /// compiled into its caller. Those assemblies are therefore only needed when LoadForm
        /// itself runs, after the directory check and with the resolver registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadForm()
        {
            //adding this try/catch so that we can be sure to catch all errors and let the init process know when it fails
            try
            {
                // CEF binaries are located from the executable's folder (CurrentDirectory), while
                // the log, cache and profile go under the user's local application data folder.
                // Session cookies therefore persist between runs for the same Windows user.
                var settings = new CefSharp.WinForms.CefSettings();
                //note path to CEF stuff in the local download environment isn't set appropriately

                settings.BrowserSubprocessPath = System.IO.Path.Combine(CurrentDirectory, "CEF", "CefSharp.BrowserSubprocess.exe");
                settings.ResourcesDirPath = CurrentDirectory + "\\CEF";
                settings.LocalesDirPath = CurrentDirectory + "\\CEF\\locales";  //internationalization issues, if we wish to deal with those down the road
                settings.LogFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CEF", "CEF_debug.log");
                // Only warnings and more severe entries are written to CEF_debug.log.
                settings.LogSeverity = LogSeverity.Warning;
                settings.CefCommandLineArgs.Add("", "");
                settings.DisableGpuAcceleration();
                settings.PersistSessionCookies = true;
                settings.CefCommandLineArgs.Add("disable-gpu-compositing", "1"); //experimental, seems to reduce memory somewhat
                settings.CefCommandLineArgs.Add("enable-begin-frame-scheduling", "1");//experimental, seems to reduce memory somewhat
                settings.CefCommandLineArgs.Add("disable-system-flash", "1");//this is just so we don't have to load it because we don't use it
                settings.CefCommandLineArgs.Add("disable-bundled-ppapi-flash", "1"); //this is just so we don't have to load it because we don't use it
                settings.CefCommandLineArgs.Add("disable-3d-apis", "1");
                settings.CachePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CEF", "Cache");
                settings.UserDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CEF", "User Data");

                

                // Cef.Initialize has to complete before any ChromiumWebBrowser is created. If it
                // throws, the catch below records the error, no browser is built and _webBrowser
                // stays null.
                CefSharp.Cef.Initialize(settings);

                // Starts with an empty address, so nothing loads until the first navigate request
                // arrives.
                _webBrowser = new ChromiumWebBrowser("", null)
                {
                    LifeSpanHandler = new LifespanHandler(), //this is so popups open in the same window, preventing you from having to close the tab
                    RequestHandler = new DereksRequestHandler(),
                    DownloadHandler = new DownloadHandler()
                };

                //this is needed because the browser is accessed from a seperate thread (no exceptions for this)
                _webBrowser.IsBrowserInitializedChanged += Browser_InitializedEvent;

                // Docked to the top rather than filling, with its height set in Form1_Resize to
                // leave 22 pixels of the panel uncovered.
                _webBrowser.Dock = DockStyle.Top;
                c_browserHostPnl.Controls.Add(_webBrowser);
                // The form becomes visible from here; the catch also restores opacity so a failed
                // start still shows the form.
                this.Opacity = 1;

                //create menu handler to edit the menu items of the right click context menu
                var menuHandler = new CustomMenuHandler();
                // The menu and keyboard handlers receive this form so they can call back into it.
                menuHandler.myParent = this;
                _webBrowser.MenuHandler = menuHandler;

                //create keyboard handler to respond to keypress events
                var keyboardHandler = new KeyboardHandler();
                keyboardHandler.myParent = this;
                _webBrowser.KeyboardHandler = keyboardHandler;

                // The page load state drives the status label and resets the zoom after each load.
                _webBrowser.LoadingStateChanged += ChromeView_NavStateChanged;

                //this would be how we handle resizing of the control in the parent, but so far my experiments indicate that we might
                //be better off handling the dock fill in CONNEXION itself, as WPF seems to provide this automatically
                c_browserHostPnl.SizeChanged += this.Form1_Resize;

                InitializeRDPTwoWaySession();
                // Exposes a BoundObject wrapping this form to page script as boundAsync, with
                // asynchronous method calls. It is registered before any page loads, so script on
                // the first page can bind to it.
                _webBrowser.JavascriptObjectRepository.Register("boundAsync", new BoundObject(this), isAsync: true, options: new BindingOptions());
                _webBrowser.JavascriptObjectRepository.ObjectBoundInJavascript += (sender, e) =>
                {
                    var name = e.ObjectName;
                };

                _webBrowser.AddressChanged += this._webBrowser_AddressChanged;

                // Counts startup as a heartbeat, so the threshold is measured from here until the
                // first real heartbeat arrives.
                lastHeartbeat = DateTime.UtcNow;

                // Created only after the browser is set up. If anything above throws, no timer
                // exists and the host never shuts itself down for a missing heartbeat.
                checkHeartbeatTimer = new System.Timers.Timer(CHECK_HEARTBEAT_INTERVAL);
                checkHeartbeatTimer.Elapsed += this.OnHeartbeatCheck;
                checkHeartbeatTimer.SynchronizingObject = this; //the check closes the form, so it runs on the form's thread
                checkHeartbeatTimer.AutoReset = true;
                checkHeartbeatTimer.Enabled = true;

            }
            catch (Exception ex)
            {
                _errorsUponStartup.Append("Exception in creating CEFSharpBrowser, exception is: " + ex.Message);
                this.Opacity = 1;
            }
        }

        //checks to see if the last heartbeat was so long ago that we should just shut down
        private void OnHeartbeatCheck(object sender, ElapsedEventArgs e)
        {
            // Shuts down once the last heartbeat is 1800000 ms (30 minutes) or more in the past.
            // Each step has its own empty catch, so a failure in disposing still lets Close and
            // Exit run.
            if ((DateTime.UtcNow - lastHeartbeat).TotalMilliseconds >= HEARTBEAT_THRESHOLD)
            {
                try
                {
                    this._webBrowser.Dispose();
                }
                catch { }

                try
                {
                    this.Close();
                }
                catch { }

                try
                {
                    Application.Exit();
                }
                catch { }
            }
        }

        /// <summary>
        /// Watches every address change. When the address contains the blocked host string and no
        /// rejection is already running, it stops loading, sends the browser back to the maps start
        /// page through the normal navigate request path, and tells the user.
        /// </summary>
        private void _webBrowser_AddressChanged(object sender, AddressChangedEventArgs e)
        {
            //this event is used to watch for navigation to the google fullscreen views, which look cool, especially with all the exceptions this throws
            //google has a policy not to publish this anymore, so far all I've confirmed that works is closing the connection and loading in a new one (at which
            //point we reset back to map view)
            if(e.Address.Contains("ggpht.com") && !isRejectingStreetView)
            {
                isRejectingStreetView = true;
                e.Browser.StopLoad();
                // Goes through ProcessHostedRequest, so the usual wait for browser initialization
                // applies. The flag is cleared as soon as that call returns, which is at its first
                // await or right after it calls Load.
                ProcessHostedRequest("navigate https://maps.google.com");
                isRejectingStreetView = false;
                MessageBox.Show("Google Maps Street View is not supported. Please use local browsing if Street View is needed.");
            }
        }

        private void InitializeRDPTwoWaySession()
        {
            //experiement, discontinued, do not use.
        }

        /// <summary>
        /// Sends str as UTF-16 bytes to the client over a Remote Desktop virtual channel named
        /// Browser. The channel is opened for this single write and closed afterwards; the
        /// sendToLocal request uses this to pass the current URL.
        /// </summary>
        private void SendRDPTwoWayData(string str)
        {
            try
            {
                byte[] bytesToSend = System.Text.Encoding.Unicode.GetBytes(str);

                //-1 refers to the terminal services session this process runs in
                IntPtr serverHandle = System.IntPtr.Zero;
                int sessionID = -1;
                //Now we open the channel that we want to communicate on
                IntPtr channelHandle = WtsApi32.WTSVirtualChannelOpen(
                    serverHandle,
                    sessionID,
                    "Browser");

                int bytesWritten = 0;
                //Now call the WTSVirtualChannelWrite function to
                //write the data that we have into the channel. This
                //will send the data to the client.
                bool written = WtsApi32.WTSVirtualChannelWrite(channelHandle,
                    bytesToSend,
                    bytesToSend.Length,
                    ref bytesWritten);

                //Check to see if the write failed or only part of the bytes were written
                if (!written || bytesWritten != bytesToSend.Length)
                {
                    // A short write is treated the same as a failed one: the user is told, but the
                    // channel is still closed below.
                    MessageBox.Show("Something went wrong sending the data to the client.",
                        "Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                //Now close the channel gracefully.
                written = WtsApi32.WTSVirtualChannelClose(channelHandle);
            }
            catch (Exception ex)
            {

                MessageBox.Show("Embedded browser exception in SendRDPTwoWayData: " + ex.Message);
            }
        }

        private void OnChannelDataReceived(object pChannel, int lAttendeeId, string bstrData)
        {
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            try
            {
                // Keeps the browser 22 pixels shorter than the host panel; for example, a
                // 600-pixel panel gives a 578-pixel browser. Exceptions are swallowed because this
                // can run during resizing from other threads.
                _webBrowser.Height = c_browserHostPnl.Height - 22;
            }
            catch
            {
                //a thread exception can occur here that I don't know how to correctly catch
            }
        }

        /// <summary>
        /// Raised by CefSharp once the underlying browser exists, possibly off the form's thread.
        /// It therefore only sets a flag that request handlers poll.
        /// </summary>
        private void Browser_InitializedEvent(object sender, EventArgs e)
        {
            try
            {
                //this is used to indicate to the ProcessHostedRequest method that they can access the browsers methods. You cannot
                //do so before, since it initializes on a different thread.
                //(ProcessHostedRequest should handle delaying events that come in before the browser is loaded.)
                browserInitialized = true;
            }
            catch
            {
                //happens when the page is loading data from a thread. don't throw exceptions here, we don't care.
            }
        }

        private void Frame_InitiliazedEvent(object sender, EventArgs e)
        {
            //another event we may use.
        }
        #endregion Constructor/Launch
        #region Events

        /// <summary>
        /// Raised on a CEF thread, so label updates are marshalled to the form with BeginInvoke.
        /// When loading stops on any page other than about:blank, the label is cleared and the zoom
        /// is reset. Every finished navigation or reload therefore undoes earlier zoomIn or zoomOut
        /// steps.
        /// </summary>
        private void ChromeView_NavStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            try
            {
                if (!e.Browser.IsLoading && !e.Browser.MainFrame.Url.Equals("about:blank"))
                {

                    this.BeginInvoke(new Action(() => toolStripStatusLabel1.Text = ""));

                    //setting up the browser zoom level after the page has loaded
                    ChromiumWebBrowser browserRef = (ChromiumWebBrowser)sender;
                    // This is a CEF zoom level, not a percentage; zoomIn from here gives -0.5, and
                    // zoom100 returns to 0.
                    browserRef.SetZoomLevel(-0.9);

                }
                else if (e.Browser.IsLoading)
                {
                    this.BeginInvoke(new Action(() => toolStripStatusLabel1.Text = "Page loading"));
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Logic for handling methods from Connexion
        /// </summary>
        /// <param name="request"></param>
        public async void ProcessHostedRequest(string request)
        {
            //this should correctly handle waiting for the javascript binding to occur, otherwise there are stability issues
            try
            {
                // Empty or whitespace requests are ignored. Keywords are matched
                // case-insensitively: Equals branches need the exact word, while StartsWith
                // branches take an argument after one separator character.
                if (!string.IsNullOrWhiteSpace(request))
                {
                    // Close, dispose and exit are each wrapped separately, so one failing does not
                    // stop the next.
                    if (request.Equals("close", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            this.Close();
                        }
                        catch { }

                        try
                        {
                            _webBrowser.Dispose();
                        }
                        catch { }

                        try
                        {
                            Application.Exit();
                        }
                        catch { }
                    }
                    else if (request.StartsWith("navigate", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_webBrowser != null)
                        {
                            while (!browserInitialized)
                            {
                                await Task.Delay(100);
                            }
                            // Skips the keyword and one separator character, so "navigate
                            // about:blank" yields "about:blank". A request of only "navigate"
                            // throws here and is reported by the outer catch.
                            string url = request.Substring("navigate".Length + 1);

                            _webBrowser.Load(url);
                            this.Opacity = 1;
                        }
                    }
                    else if (request.StartsWith("heartbeat", StringComparison.OrdinalIgnoreCase))
                    {
                        //check this to be so long ago we're going to assume Connexion crashed out, and if so close down nicely
                        lastHeartbeat = DateTime.UtcNow;
                    }
                    else if (request.StartsWith("cloudDownload", StringComparison.OrdinalIgnoreCase))
                    {
                        // The argument follows one separator, so "cloudDownload true" gives
                        // "true". Anything TryParse rejects leaves cd false, which switches
                        // downloads back to local saving.
                        bool cd = false;

                        //this sets a flag that controls whether downloads save locally or in the cloud
                        Boolean.TryParse(request.Substring("cloudDownload".Length + 1), out cd);
                        ((DownloadHandler)_webBrowser.DownloadHandler).cloudDownload = cd;
                    }
                    else if (request.StartsWith("ExecJSFunc", StringComparison.OrdinalIgnoreCase))
                    {
                        //used to execute javascript functions from connexion, which is a relatively new feature we may want to use
                        if (_webBrowser != null)
                        {
                            while (!browserInitialized)
                            {
                                await Task.Delay(100);
                            }
                            // Replace strips every occurrence of the keyword but no separator, so
                            // "ExecJSFuncalert(1)" runs alert(1). "ExecJSFunc alert(1)" runs the
                            // same script with a leading space.
                            string func = request.Replace("ExecJSFunc", "");
                            _webBrowser.ExecuteScriptAsync(func);
                        }
                    }
                    else if (request.Equals("print", StringComparison.OrdinalIgnoreCase))
                    {
                        //userful we really just ouptut the PDF directly
                        if (checkIsOkToPrint())
                        {
                            if (_webBrowser != null)
                            {
                                    _webBrowser.Print();

                            }
                        }
                    }
                    else if (request.Equals("saveAsHtml", StringComparison.OrdinalIgnoreCase))
                    {
                        //sets up a save as UI to dump html
                        if (checkIsOkToPrint())
                        {
                            // Uses the focused frame's URL, which can be an inner frame rather
                            // than the main page.
                            Uri u = new Uri(_webBrowser.GetFocusedFrame().Url);

                            // The last path segment becomes the suggested name, so a URL ending in
                            // /docs/page.html gives page.html. A URL ending at the root gives the
                            // segment "/", which trims to an empty string, and the length check
                            // below falls back to download.html.
                            var fileName = u.Segments.Last().TrimEnd('/');
                            if (fileName.Length < 2)
                            {
                                fileName = "download.html";
                            }
                            var savefile = new SaveFileDialog();
                            savefile.FileName = fileName;
                            savefile.Filter = "HTML Files (*.html,*.htm)|*.html;*.htm|All files (*.*)|*.*";
                            if (savefile.ShowDialog() == DialogResult.OK)
                            {
                                using (var webClient = new WebClient())
                                {
                                    // Fetches the URL again with a separate WebClient request
                                    // rather than saving what the browser rendered. The browser's
                                    // cookies and session play no part, so the file holds what the
                                    // server returns to a fresh request.
                                    webClient.DownloadFile(_webBrowser.GetFocusedFrame().Url, savefile.FileName);
                                }
                            }
                        }
                    }
                    else if (request.Equals("saveAsPdf", StringComparison.OrdinalIgnoreCase))
                    {
                        //sets up a save as UI to dump pdf
                        if (checkIsOkToPrint())
                        {
                            Uri u = new Uri(_webBrowser.GetFocusedFrame().Url);

                            // Appending .pdf before the length check means an empty segment gives
                            // ".pdf" (4 characters) and falls back to download.pdf, while a
                            // segment named report gives report.pdf.
                            var fileName = u.Segments.Last().TrimEnd('/') + ".pdf";
                            if (fileName.Length < 5)
                            {
                                fileName = "download.pdf";
                            }
                            var savefile = new SaveFileDialog();
                            savefile.FileName = fileName;
                            savefile.Filter = "PDF Files (*.pdf)|*.pdf|All files (*.*)|*.*";
                            if (savefile.ShowDialog() == DialogResult.OK)
                            {
                                var x = new PdfPrintSettings();
                                x.HeaderFooterEnabled = true;
                                // Writes the PDF with headers and footers enabled, and the await
                                // keeps any exception from the task inside this method's catch.
                                var pdfTask = _webBrowser.PrintToPdfAsync(savefile.FileName, x);
                                await pdfTask;
                            }
                        }
                    }
                    else if (request.Equals("saveAndLoadPdf", StringComparison.OrdinalIgnoreCase))
                    {
                        //generates a pdf and then laucnhes it (saved as temp file)
                        if (checkIsOkToPrint())
                        {
                            // A unique temp file name per request means repeated prints never
                            // overwrite a PDF that is already open.
                            string fileName = Path.GetTempPath() + "download_print_" + Guid.NewGuid().ToString() + ".pdf";
                            // Allows at most one launch per second. The stopwatch starts when the
                            // form is created, so a request in the first second after that is
                            // ignored as well.
                            if (lastPdfLaunch.ElapsedMilliseconds > 1000)
                            {
                                lastPdfLaunch = Stopwatch.StartNew();
                                PDF_Print(fileName);
                            }
                        }
                    }
                    else if (request.Equals("reload", StringComparison.OrdinalIgnoreCase))
                    {
                        _webBrowser.Reload();
                    }
                    else if (request.Equals("copyUrl", StringComparison.OrdinalIgnoreCase))
                    {
                        // Copies the main frame's URL, unlike the save commands, which use the
                        // focused frame.
                        Clipboard.SetText(_webBrowser.GetMainFrame().Url);
                    }
                    else if (request.Equals("sendToLocal", StringComparison.OrdinalIgnoreCase))
                    {
                        // Passes the main frame's URL to the remote desktop client.
                        SendRDPTwoWayData(_webBrowser.GetMainFrame().Url);
                    }
                    else if (request.Equals("hardReload", StringComparison.OrdinalIgnoreCase))
                    {
                        // Passing true bypasses the cache when reloading.
                        _webBrowser.Reload(true);
                    }
                    else if (request.Equals("devTools", StringComparison.OrdinalIgnoreCase))
                    {
                        _webBrowser.ShowDevTools();
                    }
                    else if (request.Equals("zoomIn", StringComparison.OrdinalIgnoreCase))
                    {
                        // Zoom moves in steps of 0.4 CEF zoom levels each way; from the -0.9 set
                        // after loading, one zoomIn gives -0.5 and one zoomOut gives -1.3.
                        double zl = _webBrowser.GetBrowserHost().GetZoomLevel();
                        _webBrowser.SetZoomLevel(zl + 0.4);
                    }
                    else if (request.Equals("zoomOut", StringComparison.OrdinalIgnoreCase))
                    {
                        double zl = _webBrowser.GetBrowserHost().GetZoomLevel();
                        _webBrowser.SetZoomLevel(zl - 0.4);
                    }
                    else if (request.Equals("zoomInAsync", StringComparison.OrdinalIgnoreCase))
                    {
                        // Blocks the form's thread for 500 ms, then asks CEF for the zoom level
                        // asynchronously and applies a 0.4 step in a continuation that runs on
                        // whichever thread completes the task. Any exception from the continuation
                        // is rethrown by the await into the outer catch.
                        Thread.Sleep(500);
                        var zoomTask = _webBrowser.GetZoomLevelAsync();
                        await zoomTask.ContinueWith(previous =>
                        {
                            if (previous.IsCompleted)
                            {
                                var zl = previous.Result;
                                _webBrowser.SetZoomLevel(zl + 0.4);
                            }
                            else
                            {
                                throw new InvalidOperationException("Unexpected failure of calling CEF->GetZoomLevelAsync", previous.Exception);
                            }
                        }, TaskContinuationOptions.ExecuteSynchronously);
                    }
                    else if (request.Equals("zoom100", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same pattern as zoomInAsync, but always sets level 0 regardless of the
                        // value read.
                        Thread.Sleep(500);
                        var zoomTask = _webBrowser.GetZoomLevelAsync();
                        await zoomTask.ContinueWith(previous =>
                        {
                            if (previous.IsCompleted)
                            {
                                var zl = previous.Result;
                                _webBrowser.SetZoomLevel(0);
                            }
                            else
                            {
                                throw new InvalidOperationException("Unexpected failure of calling CEF->GetZoomLevelAsync", previous.Exception);
                            }
                        }, TaskContinuationOptions.ExecuteSynchronously);
                    }
                }
            }
            catch (Exception Ex)
            {
                MessageBox.Show("Unable to process your request.  Reported failure was: " + Ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the page has finished loading, or when the user agrees to go ahead
        /// while it is still loading. Returns false on No, and also when reading the load state
        /// throws, for example because _webBrowser is null.
        /// </summary>
        public bool checkIsOkToPrint()
        {
            try
            {
                if (_webBrowser.IsLoading)
                {
                    DialogResult res = MessageBox.Show("The current page is still loading. Would you really like to print/PDF before all data has been loaded and formatted?", "Print while loading?", MessageBoxButtons.YesNo);

                    if (res == DialogResult.Yes)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                //if we can't get a load state on the browswer, then the browser hasn't
                //really done much so far as we can tell, so it's unlikely printing will work
                return false;
            }
        }

        //this seems to take some time, which may mean we should delegate this to a thread as I have no evidence that it's using the UI thread, which we atleast
        //need to be careful about
        public async void PDF_Print(string fileName)
        {
            try
            {
                // Prints the current page to fileName with headers and footers, then opens the
                // file with Process.Start only when CEF reports success. As this is async void,
                // the caller returns before the PDF is written.
                var x = new PdfPrintSettings();
                x.HeaderFooterEnabled = true;
                var pdfTask = _webBrowser.PrintToPdfAsync(fileName, x);

                bool r = await pdfTask;
                if (r)
                    Process.Start(fileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Embedded browser exception in PDF_Print: " + ex.Message);
            }
        }
        #endregion Events

        #region Private Methods
        /// <summary>
        /// Folder of the entry executable, used for CEF paths, the directory check and assembly
        /// probing.
        /// </summary>
        private string CurrentDirectory
        {
            get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); }
        }
        /// <summary>
        /// Ctrl+Alt+Shift+P shows CurrentDirectory in a message box.
        /// </summary>
        private void CEFBrowserHostFrm_KeyDown(object sender, KeyEventArgs e)
        {
            //used for debugging
            if (e.Control && e.Alt && e.Shift && e.KeyCode == Keys.P)
            {
                //just want to see if the current directory value is
                MessageBox.Show("Current directory value is " + this.CurrentDirectory);
            }
        }
        /// <summary>
        /// Deletes CefSharp.Core.dll, CefSharp.dll and CefSharp.WinForms.dll if they sit beside the
        /// executable, so the copies in the CEF subfolder are the ones loaded. Any deletion sets
        /// one flag, which produces a single notice. An I/O failure, such as a locked file, stops
        /// the remaining checks and records a manual-cleanup message instead.
        /// </summary>
        private void ValidateCEFDirectoryStructure()
        {
            try
            {
                bool foundToMove = false;
                string fileName = Path.Combine(this.CurrentDirectory, "CefSharp.Core.dll");
                if (File.Exists(fileName))
                {
                    foundToMove = true;
                    File.Delete(fileName);
                }

                fileName = Path.Combine(this.CurrentDirectory, "CefSharp.dll");
                if (File.Exists(fileName))
                {
                    foundToMove = true;
                    File.Delete(fileName);
                }

                fileName = Path.Combine(this.CurrentDirectory, "CefSharp.WinForms.dll");
                if (File.Exists(fileName))
                {
                    foundToMove = true;
                    File.Delete(fileName);
                }

                if (foundToMove)
                {
                    _errorsUponStartup.Append(this.CurrentDirectory + " contained one or more CEF files that should be in a subdirectory.  If you experience errors, check the directory contents");
                }
            }
            catch
            {
                _errorsUponStartup.Append("The directory " + this.CurrentDirectory + " contains one or more CEF files that should be in a subdirectory.  Unable to automatically clean, please do so manually");
            }
        }

        private void CEFBrowserHostFrm_Activated(object sender, EventArgs e)
        {
        }

        private void CEFBrowserHostFrm_VisibleChanged(object sender, EventArgs e)
        {
        }
        //this is the event handler for the special event described https://github.com/cefsharp/CefSharp/issues/1466#issuecomment-321749791 that I think will facilitate the arrangement of form controls
        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            //check both the current directory where we expect to load EmbeddedBrowserHost and the subdirectory where CEF is 
            try
            {
                // Candidate paths in priority order: the CEF subfolder of the executable's folder,
                // the executable's folder, then a fixed CEF folder under Program Files (x86). The
                // first file that exists is loaded; a request for "CefSharp.Core, Version=..."
                // probes CefSharp.Core.dll in each. Returning null lets the runtime report the
                // load failure.
                List<string> fileList = new List<string>();

                fileList.Add(Path.Combine(this.CurrentDirectory, "CEF", new AssemblyName(args.Name).Name + ".dll"));
                fileList.Add(Path.Combine(this.CurrentDirectory, new AssemblyName(args.Name).Name + ".dll"));
                //the production installer just puts it in the same place as connexion, not great, but I just failsafe in case I forget to update
                fileList.Add(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), @"Connexion\XDispatch\CEF\", new AssemblyName(args.Name).Name + ".dll"));
                foreach (var filename in fileList)
                {
                    if (File.Exists(filename))
                    {
                        // Only the simple name is used to build the path, so the version and
                        // culture in the request play no part in which file is chosen.
                        return Assembly.LoadFrom(filename);
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Embedded browser exception in CurrentDomain_AssemblyResolve: " + ex.Message);
                return null;
            }
        }
        #endregion Private Methods
    }
}
