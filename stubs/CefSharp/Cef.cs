// Stand-in for CefSharp's setup and settings classes: there is no Chromium here, so the settings are only kept.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public enum LogSeverity
    {
        Warning
    }

    public static class Cef
    {
        private static WinForms.CefSettings initializedWith;

        public static bool Initialize(WinForms.CefSettings settings)
        {
            // Only keeps the settings and returns true, where CefSharp's Initialize starts
            // Chromium with them.
            initializedWith = settings;
            return true;
        }
    }

    public class PdfPrintSettings
    {
        public bool HeaderFooterEnabled { get; set; }
    }

    public class BindingOptions
    {
    }

    public class ObjectBoundEventArgs : EventArgs
    {
        public string ObjectName { get; set; }
    }

    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();
        public event EventHandler<ObjectBoundEventArgs> ObjectBoundInJavascript;

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
            objects[name] = objectToBind;
            // Raised at once on Register here; CefSharp raises it when page script binds the
            // object.
            ObjectBoundInJavascript?.Invoke(this, new ObjectBoundEventArgs { ObjectName = name });
        }
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public string ResourcesDirPath { get; set; }
        public string LocalesDirPath { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public bool PersistSessionCookies { get; set; }
        public string CachePath { get; set; }
        public string UserDataPath { get; set; }
        public Dictionary<string, string> CefCommandLineArgs = new Dictionary<string, string>();

        public void DisableGpuAcceleration()
        {
            CefCommandLineArgs["disable-gpu"] = "1";
        }
    }
}
