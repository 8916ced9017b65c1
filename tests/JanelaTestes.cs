/*
 * xUnit tests that drive the main window through the reflection helpers in Ajuda. Some tests open
 * a real window that fetches pages from a local SiteDeTeste, whose page title is the ?titulo=
 * value or else the path, so they wait on the window's Text to know a page has loaded. Others use
 * JanelaSemRede, which logs each navigation into idas and cancels it unless it is about:, and call
 * handlers such as AoNavegar, AoAbrirJanela, AoTerminar and AoReceberMensagem directly with event
 * args built by hand. Several tests change process-wide state that outlives them: the
 * DRANOREX_APP_URL and PATH variables and the HKCU\Software\DranoRex key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Xunit;
using static DranoRex.Testes.Ajuda;

namespace DranoRex.Testes
{
    public class JanelaTestes
    {
        /// <summary>
        /// The tests expect this codigo to reach /api/app/entrar?codigo=… unchanged. The link is 46
        /// characters long, so adding 500 characters gives 546, which is over the 512 limit.
        /// </summary>
        const string Entrada = "dranorex://entrar?codigo=abcdefghij_KLMNOP-123";
        /// <summary>
        /// JanelaSemRede's handler fills this list. Each case clears it first, so an assert sees
        /// only the navigations started by that one call.
        /// </summary>
        readonly List<string> idas = new List<string>();

        /// <summary>
        /// Calling the empty Preparar runs Ajuda's static constructor. That constructor installs
        /// the assembly resolver before any app type is touched.
        /// </summary>
        public JanelaTestes() { Preparar(); }

        // Abertura até a primeira navegação, painel em /dashboard?rtapp=windows, título da página.
        [Fact]
        public void AbreOPainelDoSiteComOTituloDaPagina()
        {
            using (var site = new SiteDeTeste())
            {
                // The later asserts expect Programa.Site to return the local site, so this
                // variable must be set before the call. It stays set for the rest of the process.
                Environment.SetEnvironmentVariable("DRANOREX_APP_URL", site.Endereco.ToString());
                using (Form janela = AbrirJanela((Uri)Chamar("Programa", "Site"), null))
                {
                    // The opening panel shows until the first navigation ends, so it is checked as
                    // visible before that wait.
                    var abertura = (Panel)Campo(janela, "abertura");
                    Assert.True(abertura.Visible);
                    Assert.True(Esperar(() => !abertura.Visible));
                    Assert.Equal(new Uri(site.Endereco, "/dashboard?rtapp=windows"), Web(janela).Source);
                    // With no ?titulo= query the site uses the path as the title, and the window
                    // copies it into its Text.
                    Assert.True(Esperar(() => janela.Text == "/dashboard"));

                    // An empty ?titulo= gives an empty string from QueryString rather than null,
                    // so the title is empty instead of the path, and the window falls back to
                    // DranoRex.
                    Web(janela).CoreWebView2.Navigate(new Uri(site.Endereco, "/?titulo=").ToString());
                    Assert.True(Esperar(() => janela.Text == "DranoRex"));
                }
            }
        }

        // O link de entrada com código abre /api/app/entrar; outro link deixa a página onde está.
        [Fact]
        public void LinkDeEntradaAbreAEntradaDoSite()
        {
            using (var site = new SiteDeTeste())
            using (Form janela = AbrirJanela(site.Endereco, null))
            {
                Assert.True(Esperar(() => janela.Text == "/dashboard"));
                // TratarPedido is called directly on the test thread, as if the link had arrived
                // at startup.
                Chamar(janela, "TratarPedido", Entrada);
                Assert.True(Esperar(() => janela.Text == "/api/app/entrar"));
                var entrada = new Uri(site.Endereco, "/api/app/entrar?codigo=abcdefghij_KLMNOP-123");
                Assert.Equal(entrada, Web(janela).Source);

                Chamar(janela, "TratarPedido", "dranorex://abrir");
                // This is checked without waiting: a link other than entrar with a codigo starts
                // no navigation, so Source is still the entry address.
                Assert.Equal(entrada, Web(janela).Source);
            }
        }

        // O pedido de outra abertura chega pelo canal; antes do motor ele fica guardado e o
        // OnLoad o atende; mais de 512 caracteres não passa.
        [Fact]
        public void PedidoDeOutraAberturaChegaPeloCanal()
        {
            using (var site = new SiteDeTeste())
            using (Form janela = Janela(site.Endereco, null))
            {
                Assert.NotEqual(IntPtr.Zero, janela.Handle); // o BeginInvoke do Escutar pede a janela criada
                // Escutar blocks waiting on the channel, so it runs on a background thread that
                // dies with the test.
                new Thread(() => Chamar("Programa", "Escutar", janela)) { IsBackground = true }.Start();
                Chamar("Programa", "EntregarParaAberto", Entrada);
                // The window has not been shown, so the engine is not ready yet and the request is
                // only stored in pendente.
                Assert.True(Esperar(() => (string)Campo(janela, "pendente") == Entrada));

                // Uma entrega só conecta quando o canal terminou a anterior: depois da segunda, a
                // primeira longa já passou pelo Escutar.
                Chamar("Programa", "EntregarParaAberto", Entrada + new string('a', 500));
                Chamar("Programa", "EntregarParaAberto", Entrada + new string('b', 500));
                Application.DoEvents();
                // Each long request is 546 characters, over the limit, so pendente still holds the
                // first, short link.
                Assert.Equal(Entrada, Campo(janela, "pendente"));

                // Showing the window runs OnLoad, which serves the stored request.
                janela.Show();
                Assert.True(Esperar(() => janela.Text == "/api/app/entrar"));
            }
        }

        // O que fica no app, o que é reescrito para ele e o que sai para o navegador.
        [Fact]
        public void NavegacaoFicaNoAppOuSaiParaONavegador()
        {
            // Each tuple holds the site, the address, whether it is cancelled, and the one
            // navigation expected afterwards. The rows show the status. and docs. subdomains
            // mapped to /status and /docs on the site, keeping path, query and fragment, even for
            // an http site on port 8080. The same host on another port is cancelled with nothing
            // started. Google sign-in, whether through the site or direct, is cancelled and goes
            // to about:blank, while the mode=link form and the GitHub and Discord authorize pages
            // stay. Foreign pages and non-web links are cancelled.
            var casos = new[]
            {
                // site, endereço, cancela, para onde a janela vai depois
                ("https://www.exemplo.test/", "https://www.exemplo.test/servidores", false, null),
                ("https://www.exemplo.test/", "https://status.exemplo.test/", true, "https://www.exemplo.test/status"),
                ("https://www.exemplo.test/", "https://docs.exemplo.test/guia/a?b=1#c", true, "https://www.exemplo.test/docs/guia/a?b=1#c"),
                ("http://exemplo.test:8080/", "https://status.exemplo.test/incidentes", true, "http://exemplo.test:8080/status/incidentes"),
                ("http://exemplo.test:8080/", "https://docs.exemplo.test/", true, "http://exemplo.test:8080/docs"),
                ("http://exemplo.test:8080/", "http://exemplo.test/painel", true, null),
                ("https://www.exemplo.test/", "https://www.exemplo.test/api/auth/oauth/google?volta=1", true, "about:blank"),
                ("https://www.exemplo.test/", "https://www.exemplo.test/api/auth/oauth/google?mode=link", false, null),
                ("https://www.exemplo.test/", "https://accounts.google.com/o/oauth2/auth", true, "about:blank"),
                ("https://www.exemplo.test/", "https://github.com/login/oauth/authorize", false, null),
                ("https://www.exemplo.test/", "https://github.com/exemplo", true, null),
                ("https://www.exemplo.test/", "https://discord.com/oauth2/authorize", false, null),
                ("https://www.exemplo.test/", "https://exemplo.org/", true, null),
                ("https://www.exemplo.test/", "about:blank", false, null),
                ("https://www.exemplo.test/", "data:text/html,oi", false, null),
                ("https://www.exemplo.test/", "teste-app:abrir", true, null),
            };
            // If the app handed teste-app:abrir to the shell, this script would leave a marker
            // file. The check after the loop looks for that file.
            string aberto = ProgramaDoLink("teste-app:abrir");
            // Grouping by site gives one window per site, so Site-relative rewrites are checked
            // against the right address.
            foreach (var doSite in casos.GroupBy(caso => caso.Item1))
                using (Form janela = JanelaSemRede(doSite.Key, idas))
                    foreach (var (_, endereco, cancela, depois) in doSite)
                    {
                        idas.Clear();
                        var e = new CoreWebView2NavigationStartingEventArgs(endereco);
                        // A fresh args object is passed with a null sender, so Cancel reflects
                        // only AoNavegar's decision. DoEvents then lets any navigation it queued
                        // reach idas.
                        Chamar(janela, "AoNavegar", null, e);
                        Application.DoEvents();
                        Assert.True(cancela == e.Cancel, endereco);
                        Assert.Equal(depois == null ? new string[0] : new[] { depois }, idas);
                    }
            // This pause gives a process the app might have started time to create the marker.
            Thread.Sleep(500);
            Assert.False(File.Exists(aberto)); // o link que não é da web não foi entregue ao shell
        }

        // Janela nova do site ou de um irmão abre nesta mesma; de outro site, não.
        [Fact]
        public void JanelaNovaAbreNoAppSoParaOSite()
        {
            string aberto = ProgramaDoLink("teste-app:abrir");
            using (Form janela = JanelaSemRede("https://www.exemplo.test/", idas))
                foreach (var (endereco, ida) in new[]
                {
                    ("https://www.exemplo.test/ajuda", "https://www.exemplo.test/ajuda"),
                    ("https://docs.exemplo.test/api", "https://www.exemplo.test/docs/api"),
                    ("https://exemplo.org/", null),
                    ("teste-app:abrir", null),
                })
                {
                    idas.Clear();
                    var e = new CoreWebView2NewWindowRequestedEventArgs(endereco);
                    Chamar(janela, "AoAbrirJanela", null, e);
                    // Handled must be true even for foreign sites and links, so no new window is
                    // ever opened. Only the site and its siblings navigate this window.
                    Assert.True(e.Handled);
                    Assert.Equal(ida == null ? new string[0] : new[] { ida }, idas);
                }
            Thread.Sleep(500);
            Assert.False(File.Exists(aberto));
        }

        // Sem conexão, o aviso do app leva de volta ao último endereço do site.
        [Fact]
        public void SemConexaoMostraOAvisoQueVoltaAoUltimoEndereco()
        {
            // The site is not in a using block because it is disposed halfway through, which makes
            // later fetches fail to connect.
            var site = new SiteDeTeste();
            using (Form janela = AbrirJanela(site.Endereco, null))
            {
                var core = Web(janela).CoreWebView2;
                Assert.True(Esperar(() => janela.Text == "/dashboard"));
                core.Navigate(new Uri(site.Endereco, "/servidores").ToString());
                Assert.True(Esperar(() => janela.Text == "/servidores"));

                // Uma falha que não é de rede fica com a página do motor.
                Chamar(janela, "AoTerminar", null, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.Unknown));
                Assert.Equal(new Uri(site.Endereco, "/servidores"), Web(janela).Source);

                site.Dispose();
                // With the listener closed, the fetch fails to connect, and the window replaces
                // the page with its offline notice.
                core.Navigate(new Uri(site.Endereco, "/outra").ToString());
                Assert.True(Esperar(() => janela.Text == "Sem conexão · DranoRex"));
                // The notice's HTML is read from the stub's stored content. It must point back to
                // /servidores, the last good address, not to /outra, which failed.
                Assert.Contains("data-url=\"" + new Uri(site.Endereco, "/servidores") + "\"", (string)Campo(core, "conteudo"));
            }
            // A quote becomes &quot; and an apostrophe becomes &#39;, so the address cannot break
            // out of the data-url attribute.
            Assert.Contains("data-url=\"http://x.test/?a=&quot;b&#39;c\"", (string)Chamar("Paginas", "SemConexao", "http://x.test/?a=\"b'c"));
        }

        // A cor de marca vem só do site e só como #RRGGBB; "voltar" só das páginas do app.
        [Fact]
        public void MensagensDaPaginaSoValemDeQuemPode()
        {
            using (Form janela = JanelaSemRede("https://www.exemplo.test/", idas))
            {
                Action<string, string> mensagem = (origem, texto) =>
                    Chamar(janela, "AoReceberMensagem", null, new CoreWebView2WebMessageReceivedEventArgs(origem, texto));
                mensagem("https://www.exemplo.test/painel", "cor:#1E90FF");
                Assert.Equal(Color.FromArgb(0x1E, 0x90, 0xFF).ToArgb(), janela.BackColor.ToArgb());
                // A space after the colon is accepted too.
                mensagem("https://www.exemplo.test/painel", "cor: #F4F4F5");
                Assert.Equal(Color.FromArgb(0xF4, 0xF4, 0xF5).ToArgb(), janela.BackColor.ToArgb());
                // A colour from another origin is ignored.
                mensagem("https://exemplo.org/", "cor:#FF0000");
                // A three-digit code, non-hex digits, a colour name and seven digits are all
                // rejected, so the colour stays F4F4F5 as checked below.
                foreach (string forma in new[] { "cor:#F00", "cor:#GG0000", "cor:red", "cor:#FF00000" })
                    mensagem("https://www.exemplo.test/", forma);
                Assert.Equal(Color.FromArgb(0xF4, 0xF4, 0xF5).ToArgb(), janela.BackColor.ToArgb());

                idas.Clear();
                // A page of the site cannot send voltar, so nothing is navigated.
                mensagem("https://www.exemplo.test/painel", "voltar");
                Assert.Empty(idas);
                mensagem("about:blank", "voltar");
                mensagem("data:text/html,aviso", "voltar");
                // Both app pages, about: and data:, send the window to /login on the site, one
                // navigation each.
                Assert.Equal(new[] { "https://www.exemplo.test/login", "https://www.exemplo.test/login" }, idas);
            }
        }

        // O Recarregar do menu de sistema recarrega; os outros comandos seguem para o Windows.
        [Fact]
        public void MenuDeSistemaRecarregaEDeixaOResto()
        {
            using (Form janela = JanelaSemRede("https://www.exemplo.test/", idas))
            {
                // This puts the window on an about:blank page with stored HTML, which
                // JanelaSemRede lets through. Reload then has something to repeat.
                Web(janela).CoreWebView2.NavigateToString("<title>aviso</title>");
                idas.Clear();
                // 0x112 is WM_SYSCOMMAND. The command id is the one this test treats as
                // Recarregar, and it should reload about:blank once.
                Chamar(janela, "WndProc", Message.Create(janela.Handle, 0x112, (IntPtr)0x1A01, IntPtr.Zero));
                Assert.Equal(new[] { "about:blank" }, idas);

                // No Mono, o tratamento de base de um comando de sistema fecha o menu aberto.
                var menu = new ContextMenuStrip();
                menu.Items.Add("item");
                menu.Show(janela, Point.Empty);
                Assert.True(menu.Visible);
                // 0xF020 is the standard minimize command. It is not the app's own, so it must
                // reach base handling, which closes the open menu.
                Chamar(janela, "WndProc", Message.Create(janela.Handle, 0x112, (IntPtr)0xF020, IntPtr.Zero));
                Assert.False(menu.Visible);
            }
        }

        // A posição guardada ao fechar volta na janela seguinte, nunca fora de toda tela.
        [Fact]
        public void PosicaoGuardadaVoltaSoDentroDaTela()
        {
            // Removing the key makes the first window start from the default bounds.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\DranoRex", false);
            Rectangle padrao;
            using (Form nova = Janela(new Uri("https://www.exemplo.test/"), null))
                padrao = nova.Bounds;
            var guardada = new Rectangle(50, 60, 700, 640);
            Form janela = JanelaSemRede("https://www.exemplo.test/", idas);
            janela.Bounds = guardada;
            // Closing the window is what stores its bounds for the next one.
            janela.Close();
            using (Form seguinte = Janela(new Uri("https://www.exemplo.test/"), null))
                Assert.Equal(guardada, seguinte.Bounds);

            // One value lies off every screen and the other cannot be parsed. Both must give the
            // default bounds.
            foreach (string valor in new[] { "-5000,-5000,700,640,0", "x,60,700,640,0" })
            {
                using (var chave = Registry.CurrentUser.CreateSubKey(@"Software\DranoRex"))
                    chave.SetValue("Janela", valor);
                using (Form seguinte = Janela(new Uri("https://www.exemplo.test/"), null))
                    Assert.Equal(padrao, seguinte.Bounds);
            }
        }
    }
}
