// Stand-in for CefSharp's browser interfaces, handler interfaces and their arguments: only the members that
// EmbeddedBrowserHost uses, in the forms it uses them.
using System;

namespace CefSharp
{
    public interface IFrame
    {
        string Url { get; }
    }

    public interface IBrowser
    {
        bool IsLoading { get; }
        IFrame MainFrame { get; }
        void StopLoad();
    }

    public interface IBrowserHost
    {
        double GetZoomLevel();
    }

    public interface IWebBrowser
    {
        void Load(string url);
        IFrame GetMainFrame();
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public IBrowser Browser { get; set; }
        public string Address { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public IBrowser Browser { get; set; }
    }

    /// <summary>Asked before a popup window opens; true cancels the window.</summary>
    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl);
    }

    /// <summary>Asked before each navigation; true cancels it.</summary>
    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, string url);
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
    }

    public interface IBeforeDownloadCallback
    {
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser browserControl, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
    }

    public enum KeyType
    {
        RawKeyDown,
        /// <summary>
        /// KeyUp is 1 and Char 2 here, as the control's WndProc needs for its index % 3; CefSharp's
        /// KeyType has KeyDown as 1, so there KeyUp is 2 and Char 3.
        /// </summary>
        KeyUp,
        Char
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
        ShiftDown = 2,
        ControlDown = 4,
        AltDown = 8
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    /// <summary>The built-in commands; the stand-in runs these two itself.</summary>
    public enum CefMenuCommand
    {
        /// <summary>
        /// These numbers differ from CefSharp's, where 100 and 101 are Back and Forward and Reload
        /// and ViewSource have other values.
        /// </summary>
        Reload = 100,
        ViewSource = 101
    }

    public interface IMenuModel
    {
        void Clear();
        void AddItem(CefMenuCommand commandId, string label);
    }

    public interface IContextMenuParams
    {
        bool HasImageContents { get; }
        string SourceUrl { get; }
    }

    public interface IRunContextMenuCallback
    {
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }
}
