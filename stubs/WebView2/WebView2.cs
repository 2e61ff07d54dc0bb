// Stand-in for WebView2 (Microsoft.Web.WebView2.Core and .Wpf), not Microsoft's code: WebView2 is a
// browser engine with a Windows-only runtime. No page runs here: each script the page is sent is
// printed as a line "page <- <script>", and the stand-in Revit program plays the page, posting its
// messages so that they arrive as WebMessageReceived, as window.chrome.webview.postMessage would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(bool ok) { IsSuccess = ok; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        readonly Dictionary<string, string> hosts = new(StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2() { }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind access) =>
            hosts[hostName] = folderPath;

        /// Prints the address and the file a virtual host name serves it from.
        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            Console.WriteLine("page at " + uri + (hosts.TryGetValue(u.Host, out var dir) ? " = " + Path.Combine(dir, u.AbsolutePath.TrimStart('/')) : ""));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("page <- " + javaScript);
            return Task.FromResult("null");
        }

        /// The page posts a message (the stand-in Revit program's "page" command).
        public void PostFromPage(string message) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
    }
}

namespace Microsoft.Web.WebView2.Wpf
{
    public class CoreWebView2CreationProperties { public string UserDataFolder { get; set; } }

    /// The control; its CoreWebView2 is made when asked for, here at once.
    public class WebView2
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            CoreWebView2 = new CoreWebView2();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(true));
            return Task.CompletedTask;
        }
    }
}
