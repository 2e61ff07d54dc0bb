using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.IO;

namespace Ixmelin.Revit
{
    /// <summary>
    /// The dockable pane: WebView2 shows the shared app from the add-in's app folder and is joined
    /// to the bridge both ways.
    /// </summary>
    class Pane : IDockablePaneProvider
    {
        public static readonly DockablePaneId Id = new DockablePaneId(new Guid("C4E8A1D2-7B3F-4E96-A5D0-8F2B6C1E9A47"));
        const string Host = "ixmelin.revit";

        readonly Bridge bridge;

        public Pane(Bridge bridge)
        {
            this.bridge = bridge;
        }

        public void SetupDockablePane(DockablePaneProviderData data)               // IDockablePaneProvider
        {
            var web = new WebView2
            {
                // WebView2 keeps its profile beside the program by default, where Revit's users cannot write.
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixmelin", "WebView2")
                }
            };
            data.FrameworkElement = web;
            web.CoreWebView2InitializationCompleted += (s, e) =>
            {
                if (!e.IsSuccess) return;
                CoreWebView2 core = web.CoreWebView2;
                core.SetVirtualHostNameToFolderMapping(Host, App.AppFolder, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += (_, m) => bridge.Receive(m.TryGetWebMessageAsString());
                // Links with target _blank: the system browser, not a window of WebView2's own.
                core.NewWindowRequested += (_, w) => { Bridge.OpenUrl(w.Uri); w.Handled = true; };
                bridge.Attach(core);
                core.Navigate("https://" + Host + "/index.html");
            };
            web.EnsureCoreWebView2Async();
        }
    }
}
