/*
 * Routes keyboard and context-menu input from a CefSharp browser control to the hosting form.
 * KeyboardHandler first offers each key event to WinForms preprocessing on the control's thread.
 * It then turns Ctrl-key presses into named requests on the form. CustomMenuHandler replaces the
 * browser's context menu and maps each chosen item to the same request names, or runs it itself.
 * Both classes call the form through myParent, which must be set before events arrive.
 */
using System;
using System.Windows.Forms;
using CefSharp;

namespace EmbeddedBrowserHost
{
    public class KeyboardHandler : IKeyboardHandler
    {
        /// <summary>
        /// Receives every shortcut request; if it is still null when a shortcut key arrives,
        /// OnKeyEvent throws a NullReferenceException.
        /// </summary>
        public CEFBrowserHostFrm myParent;

        /// <summary>
        /// Decides, before the page sees a key, whether WinForms consumes it: returning true
        /// swallows the event, while setting isKeyboardShortcut leaves it to CEF's shortcut
        /// handling.
        /// </summary>
        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            isKeyboardShortcut = false;

            // Tab and the arrow keys skip WinForms preprocessing entirely and always go straight
            // to the page.
            if (windowsKeyCode == (int)Keys.Tab || windowsKeyCode == (int)Keys.Left || windowsKeyCode == (int)Keys.Up || windowsKeyCode == (int)Keys.Down || windowsKeyCode == (int)Keys.Right)
                return false;
                        
            bool returnValue = false;

            // The browser control serves as the WinForms control whose handle and preprocessing
            // chain receive the rebuilt message.
            var control = browserControl as Control;
            int msgType = 0;
            // Maps the CEF event to the matching Windows keyboard message, WM_KEYDOWN, WM_KEYUP or
            // WM_CHAR, or to its WM_SYS variant when the key is a system key such as an Alt
            // combination.
            switch (type)
            {
                case KeyType.RawKeyDown:
                    if (isSystemKey)
                        msgType = 0x0104;
                    else
                        msgType = 0x0100;
                    break;

                case KeyType.KeyUp:
                    if (isSystemKey)
                        msgType = 0x0105;
                    else
                        msgType = 0x0101;
                    break;

                case KeyType.Char:
                    if (isSystemKey)
                        msgType = 0x0106;
                    else
                        msgType = 0x0102;
                    break;
            }

            var state = PreProcessControlState.MessageNotNeeded;
            // Invoke runs the lambda on the control's thread and blocks until it returns, so state
            // is final before it is read below.
            control.Invoke(new Action(() =>
            {
                var msg = new Message()
                {
                    HWnd = control.Handle,
                    Msg = msgType,
                    WParam = new IntPtr(windowsKeyCode),
                    LParam = new IntPtr(nativeKeyCode)
                };

                // Registered application message filters see the message first; if one consumes
                // it, the key counts as processed and the control's own preprocessing is skipped.
                if (Application.FilterMessage(ref msg))
                {
                    state = PreProcessControlState.MessageProcessed;
                }
                else
                {
                    state = control.PreProcessControlMessage(ref msg);
                }
            }));

            // MessageNeeded marks the key as a shortcut without consuming it, and MessageProcessed
            // consumes it. MessageNotNeeded leaves both outputs false.
            if (state == PreProcessControlState.MessageNeeded)
            {
                isKeyboardShortcut = true;
            }
            else if (state == PreProcessControlState.MessageProcessed)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Because HasFlag only requires Ctrl to be among the modifiers, Ctrl+Shift+P or Ctrl+Alt+P
        /// also triggers the print request, and the else-if chain fires at most one request per key
        /// down.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            // The keys must match the shortcuts shown in the context menu labels.
            // A shortcut runs once a press, on its key down; its key up and char events only reach the page.
            if (type != KeyType.RawKeyDown)
                return false;
            if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.P)
            {
                myParent.ProcessHostedRequest("print");
            }
            else if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.H)
            {
                myParent.ProcessHostedRequest("saveAsHtml");
            }
            else if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.S)
            {
                myParent.ProcessHostedRequest("saveAsPdf");
            }
            else if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.O)
            {
                myParent.ProcessHostedRequest("saveAndLoadPdf");
            }
            else if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.U)
            {
                myParent.ProcessHostedRequest("copyUrl");
            }
            else if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.L)
            {
                myParent.ProcessHostedRequest("sendToLocal");
            }
            else if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.Oemplus)
            {
                myParent.ProcessHostedRequest("zoomIn");
            }
            else if (modifiers.HasFlag(CefEventFlags.ControlDown) && windowsKeyCode == (int)Keys.OemMinus)
            {
                myParent.ProcessHostedRequest("zoomOut");
            }

            // Returning false lets the key still reach the page even after a request was sent.
            return false;
        }
    }

    public class CustomMenuHandler : IContextMenuHandler
    {
        /// <summary>
        /// Custom command ids for the items added below. OnContextMenuCommand compares the selected
        /// id against them as int, so each value must differ from the others and from the built-in
        /// commands.
        /// </summary>
        private const int SaveAs = 26501;
        private const int PrintToPdf = 26502;
        private const int StandardPrint = 26503;
        private const int LoadPdf = 26504;
        private const int CopyUrl = 26505;
        private const int SendToLocal = 26506;
        private const int HardReload = 26507;
        private const int DevTools = 26508;
        private const int CopyImage = 26509;
        private const int ZoomIn = 26510;
        private const int ZoomOut = 26511;

        public CEFBrowserHostFrm myParent;

        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Clearing first drops every default Chromium item, so only the entries added here
            // appear.
            model.Clear();

            // These two built-in commands are carried out by CEF's default handling, because
            // OnContextMenuCommand returns false and has no branch for them.
            model.AddItem(CefMenuCommand.ViewSource, "View page source");
            model.AddItem(CefMenuCommand.Reload, "Reload (Ctrl-R)");

            model.AddItem((CefMenuCommand)PrintToPdf, "Save to PDF (Ctrl-S)");
            model.AddItem((CefMenuCommand)LoadPdf, "Save + Open PDF (Print/View) (Ctrl-O)");
            model.AddItem((CefMenuCommand)StandardPrint, "Native Print (Ctrl-P)");
            model.AddItem((CefMenuCommand)SaveAs, "Save to HTML (Ctrl-H)");
            model.AddItem((CefMenuCommand)CopyUrl, "Copy URL to Clipboard (Ctrl-U)");
            model.AddItem((CefMenuCommand)SendToLocal, "Send to local (Ctrl-L)");
            model.AddItem((CefMenuCommand)HardReload, "Full Reload (Hard reload)");
            model.AddItem((CefMenuCommand)DevTools, "Debug (Chrome Dev Tools)");
            model.AddItem((CefMenuCommand)ZoomIn, "Zoom In (Ctrl +)");
            model.AddItem((CefMenuCommand)ZoomOut, "Zoom Out (Ctrl -)");

            // The copy item appears only when the right-clicked element has image contents.
            if (parameters.HasImageContents)
                model.AddItem((CefMenuCommand)CopyImage, "Copy image");
        }

        /// <summary>
        /// Each custom id triggers at most one branch, since the ids are distinct. Any exception is
        /// shown in a message box rather than propagating back into CEF.
        /// </summary>
        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            try
            {
                if ((int)commandId == SaveAs)
                {
                    myParent.ProcessHostedRequest("saveAsHtml");
                }
                if ((int)commandId == ZoomIn)
                {
                    myParent.ProcessHostedRequest("zoomIn");
                }
                if ((int)commandId == ZoomOut)
                {
                    myParent.ProcessHostedRequest("zoomOut");
                }
                if ((int)commandId == StandardPrint)
                {
                    myParent.ProcessHostedRequest("print");
                }
                if ((int)commandId == PrintToPdf)
                {
                    myParent.ProcessHostedRequest("saveAsPdf");
                }
                if ((int)commandId == LoadPdf)
                {
                    myParent.ProcessHostedRequest("saveAndLoadPdf");
                }
                if ((int)commandId == CopyUrl)
                {
                    myParent.ProcessHostedRequest("copyUrl");
                }
                if ((int)commandId == SendToLocal)
                {
                    // Hosted users forward the request to the form. Other users open the main
                    // frame's URL with the system's default handler, but only for an absolute http
                    // or https address.
                    if (Util.isHostedUser())
                        myParent.ProcessHostedRequest("sendToLocal");
                    else
                    {
                        var pageUrl = browserControl.GetMainFrame().Url;
                        if (IsWebUrl(pageUrl))
                            System.Diagnostics.Process.Start(pageUrl);
                    }
                      
                }
                if ((int)commandId == DevTools)
                {
                    myParent.ProcessHostedRequest("devTools");
                }
                if ((int)commandId == HardReload)
                {
                    myParent.ProcessHostedRequest("hardReload");
                }
                if ((int)commandId == CopyImage)
                {
                    // Only JPEG data URLs are copied. The payload after the first comma is base64
                    // decoded and written to a uniquely named temp file, which is then loaded into
                    // the clipboard and deleted.
                    if (parameters.SourceUrl.StartsWith("data:image/jpeg;base64,"))
                    {
                        var base64 = Convert.FromBase64String(parameters.SourceUrl.Substring(parameters.SourceUrl.IndexOf(',') + 1));
                        var tempPath = System.IO.Path.GetTempPath() + "CopyImage_" + Guid.NewGuid().ToString() + ".jpg";
                        System.IO.File.WriteAllBytes(tempPath, base64);
                        // The Bitmap copy is made before the using block disposes the loaded
                        // image, which releases the file so the Delete that follows can remove it.
                        using (var image = System.Drawing.Image.FromFile(tempPath))
                            Clipboard.SetImage(new System.Drawing.Bitmap(image));
                        System.IO.File.Delete(tempPath);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Embedded browser exception in OnContextMenuCommand: " + ex.Message);
            }

            // False lets CEF run its default action for the command, which is what carries out
            // View Source and Reload.
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        /// <summary>
        /// Accepts only absolute URIs with an http or https scheme; a relative path such as
        /// "page.html" fails TryCreate, and a file URI fails the scheme check.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;  // Return true to cancel the default popup menu
        }
    }
}
