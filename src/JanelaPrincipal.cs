using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DranoRex {
    /// <summary>
    /// A janela do app. Não é uma vitrine das funções do navegador: é o próprio servidor
    /// aberto numa janela independente. Link que sai de dranorex.com.br abre no navegador,
    /// porque é o que qualquer aplicativo faz.
    /// </summary>
    internal sealed class JanelaPrincipal : Form {
        /// <summary>
        /// Created in the field initializer so every handler can reach it, but CoreWebView2 stays
        /// null until EnsureCoreWebView2Async finishes in OnLoad; each use before then has to check
        /// for null.
        /// </summary>
        readonly WebView2 web = new WebView2();
        readonly Panel abertura = new Panel();
        readonly Uri site;
        Bitmap arte;
        /// <summary>
        /// Holds a request that arrived before the browser engine was ready; OnLoad or TratarPedido
        /// consumes it and clears it back to null.
        /// </summary>
        string pendente;
        // Só no fim do OnLoad: antes disso o motor pode existir e o OnLoad ainda abrir o painel por cima.
        bool pronto;
        /// <summary>
        /// Only addresses of the site's own host and port are kept here, so the offline notice
        /// never sends the user back to an outside page.
        /// </summary>
        string ultimoEndereco;
        bool carregouUmaVez;

        /// <summary>
        /// System menu command ids; they sit below 0xF000 so they never collide with the built-in
        /// SC_ commands, and WndProc masks WParam to the low 16 bits to compare them.
        /// </summary>
        const int MenuRecarregar = 0x1A01;
        const int MenuNoNavegador = 0x1A02;
        const int MenuSobre = 0x1A03;

        public JanelaPrincipal(Uri site, string pedidoInicial) {
            this.site = site;
            pendente = pedidoInicial;
            Text = "DranoRex";
            BackColor = Color.Black;
            MinimumSize = new Size(420, 560);
            // With Manual, the Bounds set in RestaurarPosicao are used as given instead of being
            // overridden by Windows placement.
            StartPosition = FormStartPosition.Manual; // a posição é aplicada à mão, em RestaurarPosicao
            AutoScaleMode = AutoScaleMode.Dpi; // sem isso a janela olha para o PC inteiro e mente
            AutoScaleDimensions = new SizeF(96, 96);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // O caminho de volta de uma janela que pôde ser arrastada para o nada: alguma
            // parte dela tem que estar num monitor de verdade.
            RestaurarPosicao();

            web.Dock = DockStyle.Fill;
            // Same near-black as the splash panel and the title bar, so nothing flashes white
            // between the splash and the first page.
            web.DefaultBackgroundColor = Color.FromArgb(5, 5, 6);
            Controls.Add(web);

            // Enquanto o painel não chega do servidor, a janela não mostra buraco branco.
            abertura.Dock = DockStyle.Fill;
            abertura.BackColor = Color.FromArgb(5, 5, 6);
            // Throws if the embedded resource is missing, since Image.FromStream gets a null
            // stream; the copy into a new Bitmap lets both the stream and the source image be
            // disposed here.
            using (var fluxo = typeof(JanelaPrincipal).Assembly.GetManifestResourceStream("abertura.jpg"))
            using (var imagem = Image.FromStream(fluxo))
                arte = new Bitmap(imagem);
            abertura.Paint += PintarAbertura;
            abertura.Resize += (s2, e2) => abertura.Invalidate();
            Controls.Add(abertura);
            // The splash is added after the browser and brought to the front, so it covers the
            // browser until the first navigation completes.
            abertura.BringToFront();
        }

        void PintarAbertura(object sender, PaintEventArgs e) {
            if (arte == null || abertura.Width == 0 || abertura.Height == 0) return;
            // cobre a janela cortando o que sobra: a foto não distorce em janela nenhuma
            float fator = Math.Max((float)abertura.Width / arte.Width, (float)abertura.Height / arte.Height);
            float largura = arte.Width * fator, altura = arte.Height * fator;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(arte, (abertura.Width - largura) / 2, (abertura.Height - altura) / 2, largura, altura);
        }

        // ---------- a janela, do jeito do Windows ----------

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // preto com cara de preto (menu da barra de título, Alt+espaço)
            Nativo.PintarBarra(Handle, 0x05, 0x05, 0x06, escura: true);
            IntPtr menu = Nativo.GetSystemMenu(Handle, false);
            Nativo.AppendMenu(menu, Nativo.MF_SEPARATOR, 0, null);
            Nativo.AppendMenu(menu, Nativo.MF_STRING, MenuRecarregar, "Recarregar\tF5");
            Nativo.AppendMenu(menu, Nativo.MF_STRING, MenuNoNavegador, "Abrir esta página no navegador");
            Nativo.AppendMenu(menu, Nativo.MF_STRING, MenuSobre, "Sobre a DranoRex 5.0");
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == Nativo.WM_SYSCOMMAND) {
                // The low four bits of WParam are used by the system for SC_ values, so the full
                // 16-bit id is compared only against the app's own ids.
                int id = m.WParam.ToInt32() & 0xFFFF;
                if (id == MenuRecarregar) { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); return; }
                if (id == MenuNoNavegador) { AbrirFora(web.Source != null ? web.Source.ToString() : site.ToString()); return; }
                if (id == MenuSobre) {
                    MessageBox.Show(this,
                        "DranoRex para Windows — versão 5.0\n\n" +
                        "O painel abre direto do servidor da DranoRex: cada novidade já " +
                        "chega no app, sem baixar de novo.\n\n" +
                        "dranorex.com.br",
                        "Sobre a DranoRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            // Every other system command, such as move, close or maximize, still has to reach the
            // default handling.
            base.WndProc(ref m);
        }

        // ---------- o motor de navegação é o do painel, e não outro ----------

        protected override async void OnLoad(EventArgs e) {
            base.OnLoad(e);
            try {
                var options = new CoreWebView2EnvironmentOptions();
                options.Language = "pt-BR"; // confirmação de formulário, datas e menus na mesma língua

                // Profile data such as cookies and saved passwords lives under the app's data
                // folder. The options must be passed here because the language cannot be changed
                // after the environment exists.
                var ambiente = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Instalacao.PastaDeDados, "WebView2"), options);
                await web.EnsureCoreWebView2Async(ambiente);
            } catch (WebView2RuntimeNotFoundException) {
                MessageBox.Show(this,
                    "A DranoRex usa o motor do Microsoft Edge (WebView2), que não está neste " +
                    "computador. Vamos abrir a página da Microsoft para instalar.",
                    "DranoRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                AbrirFora("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            } catch (Exception erro) {
                MessageBox.Show(this, "Não foi possível abrir a DranoRex: " + erro.Message,
                    "DranoRex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            var core = web.CoreWebView2;

            var ajustes = core.Settings;
            // Appended rather than replaced, so the site can recognise the app while the Edge
            // identification stays in the string.
            ajustes.UserAgent += " DranoRexApp/5.0 (Windows)";
            ajustes.IsStatusBarEnabled = false;
            ajustes.AreDevToolsEnabled = Programa.Desenvolvedor;
            ajustes.IsGeneralAutofillEnabled = true;
            ajustes.IsPasswordAutosaveEnabled = true;
            ajustes.AreHostObjectsAllowed = false;

            core.NavigationStarting += AoNavegar;
            core.NewWindowRequested += AoAbrirJanela;
            core.NavigationCompleted += AoTerminar;
            core.DocumentTitleChanged += (s2, e2) => Text = string.IsNullOrEmpty(core.DocumentTitle) ? "DranoRex" : core.DocumentTitle;
            core.WebMessageReceived += AoReceberMensagem;
            // After the renderer crashes, the page is reloaded once per failure event. If Reload
            // throws, it is ignored so the handler cannot take down the UI thread.
            core.ProcessFailed += (s2, e2) => { try { core.Reload(); } catch { } };

            // A cor da barra de título segue a cor de marca que a página pede no meta
            // theme-color — sem lista de nome de página.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function(){
  if (!window.chrome || !chrome.webview) return;
  function cor(){
    var m = document.querySelector('meta[name=""theme-color""]');
    if (m) chrome.webview.postMessage('cor:'+m.content);
  }
  document.addEventListener('DOMContentLoaded', function(){
    cor();
    var m = document.querySelector('meta[name=""theme-color""]');
    if (m) new MutationObserver(cor).observe(m, {attributes:true});
  });
})();");

            pronto = true;
            // The field is cleared before handling so that a nested TratarPedido cannot process
            // the same request twice.
            if (pendente != null) {
                string p = pendente; pendente = null;
                TratarPedido(p);
            } else {
                web.Source = new Uri(site, "/dashboard?rtapp=windows");
            }
        }

        // ---------- para onde o endereço tem saída ----------

        bool DoSite(Uri u) {
            return u != null && (u.Scheme == "https" || u.Scheme == "http")
                && string.Equals(u.Host, site.Host, StringComparison.OrdinalIgnoreCase)
                && u.Port == site.Port;
        }

        // Tudo que tem endereço na DranoRex abre dentro do app: os irmãos status. e docs.
        // entram aqui, reescritos para o servidor de origem.
        string DentroDoApp(Uri u) {
            // sem o www., o irmão não vira status.www.…
            string dominio = site.Host.StartsWith("www.") ? site.Host.Substring(4) : site.Host;
            // A bare root path becomes empty, so status.host/ maps to /status and not /status/.
            string caminho = u.PathAndQuery == "/" ? "" : u.PathAndQuery;
            if (string.Equals(u.Host, "status." + dominio, StringComparison.OrdinalIgnoreCase))
                return new Uri(site, "/status" + caminho + u.Fragment).ToString();
            if (string.Equals(u.Host, "docs." + dominio, StringComparison.OrdinalIgnoreCase))
                return new Uri(site, "/docs" + caminho + u.Fragment).ToString();
            return null;
        }

        // ---------- entrada com Google e com logins de terceiros ----------

        static bool LoginDeTerceiro(Uri u) {
            string host = u.Host.ToLowerInvariant();
            string caminho = u.AbsolutePath.ToLowerInvariant();
            if (host == "github.com") return caminho.StartsWith("/login") || caminho.StartsWith("/session") || caminho.StartsWith("/sessions");
            if (host == "discord.com" || host == "www.discord.com") return caminho.StartsWith("/oauth2") || caminho.StartsWith("/login") || caminho.StartsWith("/api/oauth2");
            return false;
        }

        void AoNavegar(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri u)) return;
            // The app's own notice pages are loaded with NavigateToString and must not be
            // cancelled or sent out of the app.
            if (u.Scheme == "about" || u.Scheme == "data") return; // as telas próprias do app

            if (DoSite(u)) {
                // O login com Google do próprio site vai para o navegador, salvo quando é
                // para vincular a conta (mode=link).
                if (u.AbsolutePath.StartsWith("/api/auth/oauth/google", StringComparison.OrdinalIgnoreCase)
                    && u.Query.IndexOf("mode=link", StringComparison.OrdinalIgnoreCase) < 0) {
                    e.Cancel = true;
                    MostrarNoNavegador();
                }
                return;
            }
            string interno = DentroDoApp(u);
            // Navigating again from inside NavigationStarting is deferred with BeginInvoke so that
            // it runs after this cancelled navigation has been processed.
            if (interno != null) { e.Cancel = true; Depois(() => web.CoreWebView2.Navigate(interno)); return; }

            // O Google não aceita login dentro de WebView: vai para o navegador.
            if (u.Host.ToLowerInvariant() == "accounts.google.com") {
                e.Cancel = true;
                MostrarNoNavegador();
                return;
            }
            if (LoginDeTerceiro(u)) return; // GitHub e Discord entram aqui mesmo
            // O resto dos sites de fora abre no navegador padrão, fora do app; outro esquema
            // (arquivo, protocolo de programa) não vai para o shell.
            e.Cancel = true;
            if (u.Scheme == "https" || u.Scheme == "http") AbrirFora(u.ToString());
        }

        void AoAbrirJanela(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            // Always handled, so WebView2 never opens its own popup window. Site links open in
            // this same view and other web addresses open in the default browser.
            e.Handled = true;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri u)) return;
            string interno = DentroDoApp(u);
            // Popups for the site itself or for a sibling area open in this view. A mode=link
            // check is not repeated here, because AoNavegar still runs for the resulting
            // navigation.
            if (DoSite(u) || interno != null) { web.CoreWebView2.Navigate(interno ?? u.ToString()); return; }
            if (u.Scheme == "https" || u.Scheme == "http") AbrirFora(u.ToString());
        }

        void AoTerminar(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (e.IsSuccess) {
                if (web.Source != null && DoSite(web.Source)) ultimoEndereco = web.Source.ToString();
                if (!carregouUmaVez) { carregouUmaVez = true; abertura.Visible = false; }
                return;
            }
            // Sem conexão a janela não vira tela de erro do navegador: o app mostra um aviso
            // que leva de volta ao último endereço do site.
            var falha = e.WebErrorStatus;
            // Only network failures show the offline notice. Other failures, such as certificate
            // errors, fall through to the engine's own page.
            bool semRede = falha == CoreWebView2WebErrorStatus.CannotConnect
                || falha == CoreWebView2WebErrorStatus.Disconnected
                || falha == CoreWebView2WebErrorStatus.HostNameNotResolved
                || falha == CoreWebView2WebErrorStatus.Timeout
                || falha == CoreWebView2WebErrorStatus.ConnectionAborted
                || falha == CoreWebView2WebErrorStatus.ConnectionReset
                || falha == CoreWebView2WebErrorStatus.ServerUnreachable;
            if (semRede) web.CoreWebView2.NavigateToString(Paginas.SemConexao(ultimoEndereco ?? new Uri(site, "/dashboard?rtapp=windows").ToString()));
            // The splash is hidden after the first completion, whether it succeeded or failed, so
            // that a failed first load never leaves the window stuck behind it.
            if (!carregouUmaVez) { carregouUmaVez = true; abertura.Visible = false; }
        }

        /// <summary>
        /// Três mensagens saem do app: a cor de marca da página (para pintar a barra do
        /// Windows) e dois pedidos da tela de aviso — conectar no navegador e voltar ao login.
        /// Só atende se a mensagem vier da página do painel ou de uma página do próprio app,
        /// nunca de uma página que o app tivesse ido buscar ao sair da casa.
        /// </summary>
        void AoReceberMensagem(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); } catch { return; }
            if (msg == null) return;
            // The colour is accepted only from the site's own pages. The two commands are accepted
            // only from pages the app loaded itself, such as about:blank or data: URLs.
            bool daPaginaDaCasa = Uri.TryCreate(e.Source, UriKind.Absolute, out Uri origem) && DoSite(origem);
            bool daPaginaDoApp = e.Source == "about:blank" || (e.Source ?? "").StartsWith("data:");
            if (daPaginaDaCasa && msg.StartsWith("cor:")) { AplicarCor(msg.Substring(4).Trim()); return; }
            if (daPaginaDoApp && msg == "abrir-conectar") { AbrirConectarNoNavegador(); return; }
            if (daPaginaDoApp && msg == "voltar") web.CoreWebView2.Navigate(new Uri(site, "/login").ToString());
        }

        void AplicarCor(string hex) {
            // Only the #RRGGBB form is accepted; short forms, rgb() values and colour names are
            // ignored.
            if (hex.Length != 7 || hex[0] != '#') return;
            if (!int.TryParse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out int r)
             || !int.TryParse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, null, out int g)
             || !int.TryParse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, null, out int b)) return;
            // This computes Rec. 601 luma. For example, #1E90FF gives (30·299 + 144·587 +
            // 255·114)/1000 = 122, which is below 140, so the bar gets the dark style and light
            // text.
            bool escura = (r * 299 + g * 587 + b * 114) / 1000 < 140;
            Nativo.PintarBarra(Handle, r, g, b, escura);
            BackColor = Color.FromArgb(r, g, b);
        }

        // ---------- o que não consegue entrar aqui ----------

        void Depois(MethodInvoker acao) { BeginInvoke(acao); }

        void MostrarNoNavegador() {
            AbrirConectarNoNavegador();
            // AbrirConectarNoNavegador runs right away, while the notice page replaces the view
            // only after the current navigation event returns.
            Depois(() => web.CoreWebView2.NavigateToString(Paginas.NoNavegador()));
        }

        // A página de conectar o app abre no navegador padrão.
        void AbrirConectarNoNavegador() {
            AbrirFora(new Uri(site, "/aplicativo/conectar").ToString());
        }

        static void AbrirFora(string url) {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // ---------- o pedido que chegou pela porta certa ----------

        public void TratarPedido(string pedido) {
            // Reached when a second launch hands its request to this window, so the window is
            // brought forward before the request is handled.
            if (WindowState == FormWindowState.Minimized) Nativo.ShowWindow(Handle, Nativo.SW_RESTORE);
            Activate();
            Nativo.SetForegroundWindow(Handle);

            // If the engine is not ready yet, the request is stored in pendente and replayed at
            // the end of OnLoad.
            if (!pronto) { pendente = pedido; return; }

            string codigo = Programa.CodigoDoPedido(pedido);
            if (codigo != null) {
                // The code is escaped so that characters such as & or # cannot split the query
                // string.
                web.CoreWebView2.Navigate(new Uri(site, "/api/app/entrar?codigo=" + Uri.EscapeDataString(codigo)).ToString());
                return;
            }
            // When the request has no code, an already open page is left as it is and the window
            // is only brought forward.
            if (web.Source == null) web.Source = new Uri(site, "/dashboard?rtapp=windows");
        }

        // ---------- de onde saiu e para onde volta ----------

        void RestaurarPosicao() {
            Rectangle trabalho = Screen.PrimaryScreen.WorkingArea;
            // The default size leaves a margin of 80 by 60 pixels on small screens. For example, a
            // 1280x720 work area gives a 1200x660 window.
            Size padrao = new Size(Math.Min(1320, trabalho.Width - 80), Math.Min(860, trabalho.Height - 60));
            Bounds = new Rectangle(trabalho.Left + (trabalho.Width - padrao.Width) / 2,
                                   trabalho.Top + (trabalho.Height - padrao.Height) / 2,
                                   padrao.Width, padrao.Height);
            try {
                using (var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\DranoRex")) {
                    if (chave == null) return;
                    var partes = (chave.GetValue("Janela") as string ?? "").Split(',');
                    if (partes.Length != 5) return;
                    // A malformed number throws, and the outer catch keeps the centred default
                    // size.
                    var guardada = new Rectangle(int.Parse(partes[0]), int.Parse(partes[1]), int.Parse(partes[2]), int.Parse(partes[3]));
                    foreach (var monitor in Screen.AllScreens)
                        if (monitor.WorkingArea.IntersectsWith(guardada) && guardada.Width >= MinimumSize.Width && guardada.Height >= MinimumSize.Height) {
                            Bounds = guardada;
                            if (partes[4] == "1") WindowState = FormWindowState.Maximized;
                            return;
                        }
                }
            } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            try {
                // When the window is maximized or minimized, RestoreBounds is saved instead, so
                // the normal size comes back and is not replaced by the full screen or the
                // off-screen minimized position.
                var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                using (var chave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DranoRex"))
                    chave.SetValue("Janela", string.Join(",", new[] { b.X.ToString(), b.Y.ToString(), b.Width.ToString(), b.Height.ToString(),
                        WindowState == FormWindowState.Maximized ? "1" : "0" }));
            } catch { }
            base.OnFormClosing(e);
        }
    }
}
