// Stand-in for the Microsoft.Web.WebView2 package: a browser runtime that does not run on Linux or Mono.
// It loads no page. Setting Source makes CoreWebView2 available where the browser would start, once the
// control has a handle; scripts and host object names are written to standard output.
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;

        public Uri Source
        {
            get { return source; }
            set { source = value; if (IsHandleCreated) CoreWebView2 = new CoreWebView2(); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (source != null) CoreWebView2 = new CoreWebView2();
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Returns "null", the page's answer for a function without result.</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            Console.WriteLine(script);
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
#pragma warning disable CS0067 // no page, so no permission is ever requested
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067

        public void AddHostObjectToScript(string name, object rawObject)
        {
            Console.WriteLine(name);
        }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public enum CoreWebView2PermissionKind { Microphone }

    public enum CoreWebView2PermissionState { Allow }
}
