// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 off Windows: a control whose page is shown by a
// chromium app window laid over the control's screen rectangle (see CoreWebView2.cs).
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;
        Form form;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return source; }
            set { source = value; if (CoreWebView2 != null && value != null) CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        // Throws when chromium cannot start, as the real control does when the runtime is missing.
        public async Task EnsureCoreWebView2Async(object environment = null)
        {
            if (CoreWebView2 != null) return;
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            CoreWebView2 = await CoreWebView2.StartAsync(RectangleToScreen(ClientRectangle), ui);
            if (source != null) CoreWebView2.Navigate(source.AbsoluteUri);
        }

        public void Reload() { if (CoreWebView2 != null) CoreWebView2.Reload(); }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FollowControl();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            form = FindForm();
            if (form != null) form.Move += FormMoved;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (form != null) form.Move -= FormMoved;
            base.OnHandleDestroyed(e);
        }

        void FormMoved(object sender, EventArgs e) { FollowControl(); }

        // Under Mono the control's screen position is updated after its size, so the window is placed once the layout has finished.
        void FollowControl()
        {
            if (CoreWebView2 != null && IsHandleCreated) BeginInvoke((Action)(() => { if (CoreWebView2 != null && IsHandleCreated) CoreWebView2.SetWindowBounds(RectangleToScreen(ClientRectangle)); }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Dispose();
            base.Dispose(disposing);
        }
    }
}
