// Stand-in for CefSharp's WinForms browser control. There is no Chromium here: the control fetches the address
// (http, https, file) without rendering it and paints the address and the zoom level. It saves attachments through
// the download handler, hands keys and right-clicks to the keyboard and menu handlers, and writes one line on
// standard error for each call that needs a print system, a window or a script engine.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    /// <summary>The control stands for the browser, its one frame and its host as well.</summary>
    public class ChromiumWebBrowser : Control, IWebBrowser, IBrowser, IFrame, IBrowserHost
    {
        private string url;
        private double zoomLevel;
        private int loadNumber;

        public ChromiumWebBrowser(string address, object requestContext)
        {
            // The request context argument is ignored here; CefSharp uses it to choose the
            // browser's cookies and cache.
            url = address;
            BackColor = Color.White;
        }

        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public bool IsLoading { get; private set; }
        public string Url { get { return url; } }
        public IFrame MainFrame { get { return this; } }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        protected override Size DefaultSize { get { return new Size(400, 400); } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(url + "\nZoom level " + zoomLevel, Font, Brushes.Black, 4, 4);
        }

        public void Load(string address)
        {
            if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, this, this, address))
                return;
            int load = ++loadNumber;
            url = address;
            Invalidate();
            AddressChanged?.Invoke(this, new AddressChangedEventArgs { Browser = this, Address = address });
            if (load != loadNumber)
                return; // stopped, or another load began, while the new address was handled
            SetLoading(true);
            Task.Run(() => Fetch(address)).ContinueWith(t => BeginInvoke(new Action(() => Loaded(load, address, t.Result))));
        }

        private static Tuple<byte[], string> Fetch(string address)
        {
            try
            {
                using (var client = new WebClient())
                {
                    byte[] data = client.DownloadData(address);
                    return Tuple.Create(data, client.ResponseHeaders == null ? null : client.ResponseHeaders["Content-Disposition"]);
                }
            }
            catch (Exception)
            {
                return Tuple.Create<byte[], string>(null, null); // where Chromium shows its error page
            }
        }

        private void Loaded(int load, string address, Tuple<byte[], string> response)
        {
            if (load != loadNumber)
                return;
            // Only an attachment header leads to a download here; Chromium also downloads
            // responses it cannot display, such as unknown file types.
            if (response.Item2 != null && response.Item2.StartsWith("attachment", StringComparison.OrdinalIgnoreCase) && DownloadHandler != null)
            {
                string name = new ContentDisposition(response.Item2).FileName ?? Path.GetFileName(new Uri(address).LocalPath);
                DownloadHandler.OnBeforeDownload(this, this, new DownloadItem { SuggestedFileName = name }, new DownloadCallback(response.Item1));
            }
            SetLoading(false);
        }

        private void SetLoading(bool loading)
        {
            IsLoading = loading;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { Browser = this });
        }

        public void StopLoad()
        {
            loadNumber++;
            if (IsLoading)
                SetLoading(false);
        }

        public void Reload()
        {
            Reload(false);
        }

        /// <summary>
        /// ignoreCache is ignored and each reload runs an ordinary Load, while in CefSharp true
        /// bypasses the cache.
        /// </summary>
        public void Reload(bool ignoreCache)
        {
            Load(url);
        }

        public IFrame GetMainFrame()
        {
            return this;
        }

        public IFrame GetFocusedFrame()
        {
            return this;
        }

        public IBrowserHost GetBrowserHost()
        {
            return this;
        }

        public double GetZoomLevel()
        {
            return zoomLevel;
        }

        public Task<double> GetZoomLevelAsync()
        {
            return Task.FromResult(zoomLevel);
        }

        public void SetZoomLevel(double level)
        {
            zoomLevel = level;
            Invalidate();
        }

        public void Print()
        {
            Console.Error.WriteLine("Print " + url);
        }

        public void ShowDevTools()
        {
            Console.Error.WriteLine("ShowDevTools " + url);
        }

        public void ExecuteScriptAsync(string script)
        {
            Console.Error.WriteLine("ExecuteScriptAsync " + script);
        }

        /// <summary>Writes a one-page PDF that names the address.</summary>
        public Task<bool> PrintToPdfAsync(string path, PdfPrintSettings settings)
        {
            // The PDF holds only the address as text, and settings such as HeaderFooterEnabled are
            // ignored, where CefSharp prints the rendered page with them.
            string content = "BT /F1 12 Tf 72 720 Td (" + url.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new StringBuilder();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Append(pdf.Length.ToString("D10")).Append(" 00000 n \n");
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 6\n0000000000 65535 f \n").Append(offsets);
            pdf.Append("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return Task.FromResult(true);
        }

        protected override void WndProc(ref Message m)
        {
            // WM_KEYDOWN, WM_KEYUP and WM_CHAR, then their WM_SYS forms (Alt held), in the order of KeyType
            int index = Array.IndexOf(new[] { 0x100, 0x101, 0x102, 0x104, 0x105, 0x106 }, m.Msg);
            if (index < 0 || KeyboardHandler == null)
            {
                base.WndProc(ref m);
                return;
            }
            var modifiers = CefEventFlags.None;
            if ((ModifierKeys & Keys.Shift) != 0)
                modifiers |= CefEventFlags.ShiftDown;
            if ((ModifierKeys & Keys.Control) != 0)
                modifiers |= CefEventFlags.ControlDown;
            if ((ModifierKeys & Keys.Alt) != 0)
                modifiers |= CefEventFlags.AltDown;
            var type = (KeyType)(index % 3);
            int windowsKeyCode = (int)m.WParam.ToInt64(), nativeKeyCode = (int)m.LParam.ToInt64();
            bool isKeyboardShortcut = false;
            if (!KeyboardHandler.OnPreKeyEvent(this, this, type, windowsKeyCode, nativeKeyCode, modifiers, index >= 3, ref isKeyboardShortcut))
                KeyboardHandler.OnKeyEvent(this, this, type, windowsKeyCode, nativeKeyCode, modifiers, index >= 3);
        }

        /// <summary>A click in the page gives the browser the keyboard, as in Chromium.</summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Right || MenuHandler == null)
                return;
            // SourceUrl is the page address here; in CefSharp it is the source of the clicked
            // element, such as an image.
            var parameters = new MenuParams { SourceUrl = url };
            // The model starts empty here, where CefSharp's already holds Chromium's default items
            // when OnBeforeContextMenu is called.
            var model = new MenuModel();
            MenuHandler.OnBeforeContextMenu(this, this, this, parameters, model);
            // The callback is null here; CefSharp passes one that the handler must call when a
            // menu it shows itself closes.
            if (MenuHandler.RunContextMenu(this, this, this, parameters, model, null))
                return;
            var menu = new ContextMenuStrip();
            foreach (var item in model.Items)
                menu.Items.Add(item.Value).Tag = item.Key;
            menu.ItemClicked += (sender, args) => RunCommand(parameters, (CefMenuCommand)args.ClickedItem.Tag);
            menu.Closed += (sender, args) => MenuHandler.OnContextMenuDismissed(this, this, this);
            menu.Show(this, e.Location);
        }

        private void RunCommand(IContextMenuParams parameters, CefMenuCommand command)
        {
            if (MenuHandler.OnContextMenuCommand(this, this, this, parameters, command, CefEventFlags.None))
                return;
            if (command == CefMenuCommand.Reload)
                Reload();
            else if (command == CefMenuCommand.ViewSource)
                Console.Error.WriteLine("ViewSource " + url);
        }

        private class MenuModel : IMenuModel
        {
            public List<KeyValuePair<CefMenuCommand, string>> Items = new List<KeyValuePair<CefMenuCommand, string>>();

            public void Clear()
            {
                Items.Clear();
            }

            public void AddItem(CefMenuCommand commandId, string label)
            {
                Items.Add(new KeyValuePair<CefMenuCommand, string>(commandId, label));
            }
        }

        /// <summary>With no page layout, a click is on an image only where the address is a picture, shown alone.</summary>
        private class MenuParams : IContextMenuParams
        {
            public bool HasImageContents { get { return SourceUrl.StartsWith("data:image/"); } }
            public string SourceUrl { get; set; }
        }

        private class DownloadCallback : IBeforeDownloadCallback
        {
            private readonly byte[] data;

            public DownloadCallback(byte[] data)
            {
                this.data = data;
            }

            public void Continue(string downloadPath, bool showDialog)
            {
                if (showDialog)
                {
                    using (var dialog = new SaveFileDialog { FileName = downloadPath })
                    {
                        if (dialog.ShowDialog() != DialogResult.OK)
                            return;
                        downloadPath = dialog.FileName;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(downloadPath)));
                File.WriteAllBytes(downloadPath, data);
            }
        }
    }
}
