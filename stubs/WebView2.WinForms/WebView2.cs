// Stand-in (stub) do Microsoft.Web.WebView2.WinForms: o controle WebView2 sem o motor Edge, que
// só existe no Windows. Tem só os membros que a DranoRex chama e, no lugar da página, pinta o
// endereço e o título dela, para uma captura de tela mostrar onde o controle está.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Uri Source {
            get { return CoreWebView2?.Source; }
            set { CoreWebView2.Navigate(value.ToString()); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.NavigationCompleted += (s, e) => Invalidate();
                CoreWebView2.DocumentTitleChanged += (s, e) => Invalidate();
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            Color texto = BackColor.GetBrightness() < 0.5f ? Color.WhiteSmoke : Color.Black;
            TextRenderer.DrawText(e.Graphics, Source + "\n\n" + CoreWebView2.DocumentTitle, Font, ClientRectangle, texto,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
