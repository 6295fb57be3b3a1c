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
        readonly TextBox address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        readonly TextBox view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public WebView2()
        {
            Controls.Add(view);
            Controls.Add(address);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2((uri, text) => { address.Text = uri; view.Text = text; });
            return Task.FromResult(0);
        }
    }
}
