using System;
using System.IO;
using CefSharp;

namespace EmbeddedBrowserHost
{
    /// <summary>
    /// Loads a popup's address in this browser instead of opening a new window.
    /// </summary>
    public class LifespanHandler : ILifeSpanHandler
    {
        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl)
        {
            browserControl.Load(targetUrl);
            // true cancels the popup window
            return true;
        }
    }

    /// <summary>
    /// Lets every request through unchanged.
    /// </summary>
    public class DereksRequestHandler : IRequestHandler
    {
        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, string url)
        {
            return false;
        }
    }

    /// <summary>
    /// Asks where to save a download, or with cloudDownload saves it without asking into the Downloads folder of
    /// the machine this program runs on.
    /// </summary>
    public class DownloadHandler : IDownloadHandler
    {
        public bool cloudDownload = false;

        public void OnBeforeDownload(IWebBrowser browserControl, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            if (cloudDownload)
                callback.Continue(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", downloadItem.SuggestedFileName), false);
            else
                callback.Continue(downloadItem.SuggestedFileName, true);
        }
    }
}
