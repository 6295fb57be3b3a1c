// WebView2 stand-in (stubs/webview2), the Microsoft.Web.WebView2.WinForms assembly: an ordinary
// WinForms control that shows the address and a plain text view of what was loaded. Core.cs says
// where the content comes from.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox address = new TextBox { ReadOnly = true };
        readonly TextBox view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            Controls.Add(view);
            Controls.Add(address);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            address.SetBounds(0, 0, ClientSize.Width, address.PreferredHeight);
            view.SetBounds(0, address.Height, ClientSize.Width, System.Math.Max(0, ClientSize.Height - address.Height));
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2((uri, text) => { address.Text = uri; view.Text = text; });
            return Task.FromResult(0);
        }
    }
}
