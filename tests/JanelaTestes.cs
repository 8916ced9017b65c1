using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static DranoRex.Testes.Ajuda;

namespace DranoRex.Testes
{
    public class JanelaTestes
    {
        public JanelaTestes() { Preparar(); }

        // Trabalho 5: abertura até a primeira navegação, painel em /dashboard?rtapp=windows, título da página.
        [Fact]
        public void AbreOPainelDoSiteComOTituloDaPagina()
        {
            using (var site = new SiteDeTeste())
            {
                Environment.SetEnvironmentVariable("DRANOREX_APP_URL", site.Endereco.ToString());
                using (Form janela = AbrirJanela((Uri)Chamar("Programa", "Site"), null))
                {
                    var web = (WebView2)Campo(janela, "web");
                    var abertura = (Panel)Campo(janela, "abertura");
                    Assert.True(abertura.Visible);
                    Assert.True(Esperar(() => !abertura.Visible));
                    Assert.Equal(new Uri(site.Endereco, "/dashboard?rtapp=windows"), web.Source);
                    Assert.True(Esperar(() => janela.Text == "/dashboard"));

                    web.CoreWebView2.Navigate(new Uri(site.Endereco, "/?titulo=").ToString());
                    Assert.True(Esperar(() => janela.Text == "DranoRex"));
                }
            }
        }
    }
}
