// Stand-in for the WebView2 runtime's WinForms control (Microsoft.Web.WebView2.WinForms): an
// empty control that holds the stand-in CoreWebView2 of Microsoft.Web.WebView2.Core.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2();
            return Task.FromResult(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null)
                CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
