// Stand-in (stub) do Microsoft.Web.WebView2.Core: o motor Edge WebView2 só existe no Windows.
// Tem só os tipos e membros que a DranoRex chama. Busca as páginas por HTTP e levanta os eventos
// de navegação na thread da interface; não roda script de página, então WebMessageReceived,
// NewWindowRequested e ProcessFailed nunca são levantados por ele.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]
[assembly: InternalsVisibleTo("DranoRex.Testes")]

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions {
        public string Language { get; set; }
    }

    public class CoreWebView2Environment {
        // Aqui não há carregador nativo a procurar.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// Ignores the browser folder and the options, Language included, and never throws
        /// WebView2RuntimeNotFoundException. The real CreateAsync uses both and throws that
        /// exception when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) WebView2";
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public enum CoreWebView2WebErrorStatus {
        Unknown, CannotConnect, Disconnected, HostNameNotResolved, Timeout, ConnectionAborted, ConnectionReset,
        ServerUnreachable
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string mensagem;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string mensagem) {
            Source = source;
            this.mensagem = mensagem;
        }
        public string Source { get; }
        public string TryGetWebMessageAsString() { return mensagem; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2 {
        int navegacao;
        // O HTML de NavigateToString, para o Reload de about:blank.
        string conteudo;
        internal readonly List<string> Scripts = new List<string>();
        /// <summary>
        /// The real CoreWebView2 exposes Source as a public string. Here it is an internal Uri that
        /// the WinForms stub and the tests read.
        /// </summary>
        internal Uri Source { get; private set; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
#pragma warning disable 67 // só uma página com script levantaria estes
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        /// <summary>
        /// The script is only kept in Scripts and never run, and the id it returns is the list
        /// count. The real method injects the script into every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        public void Navigate(string uri) { Ir(uri, null); }

        public void NavigateToString(string htmlContent) { Ir("about:blank", htmlContent); }

        public void Reload() { if (Source != null) Ir(Source.ToString(), conteudo); }

        bool Comecar(string endereco) {
            var inicio = new CoreWebView2NavigationStartingEventArgs(endereco);
            NavigationStarting?.Invoke(this, inicio);
            if (!inicio.Cancel) Source = new Uri(endereco);
            return !inicio.Cancel;
        }

        async void Ir(string endereco, string html) {
            int esta = ++navegacao;
            if (!Comecar(endereco)) return;
            conteudo = html;
            var falha = CoreWebView2WebErrorStatus.Unknown;
            try {
                if (html == null) html = await Buscar(esta);
                else await Task.Yield();
            } catch (WebException erro) {
                falha = Traduzir(erro.Status);
            }
            // Uma navegação mais nova, ou um redirecionamento cancelado, toma o lugar desta.
            if (esta != navegacao) return;
            if (html != null) {
                // The title is taken from the first <title> match in the raw text, not from a
                // parsed document, so a title set by script never shows.
                Match titulo = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string novo = titulo.Success ? WebUtility.HtmlDecode(titulo.Groups[1].Value).Trim() : "";
                if (novo != DocumentTitle) {
                    DocumentTitle = novo;
                    DocumentTitleChanged?.Invoke(this, null);
                }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null, falha));
        }

        // Segue os redirecionamentos; cada um passa de novo por NavigationStarting.
        async Task<string> Buscar(int esta) {
            for (int saltos = 0; ; saltos++) {
                var pedido = (HttpWebRequest)WebRequest.Create(Source);
                pedido.AllowAutoRedirect = false;
                pedido.UserAgent = Settings.UserAgent;
                using (var resposta = (HttpWebResponse)await pedido.GetResponseAsync()) {
                    if (esta != navegacao) return null;
                    string destino = resposta.Headers["Location"];
                    if ((int)resposta.StatusCode / 100 == 3 && destino != null && saltos < 20) {
                        if (!Comecar(new Uri(Source, destino).ToString())) navegacao++;
                        if (esta != navegacao) return null;
                        continue;
                    }
                    using (var leitor = new StreamReader(resposta.GetResponseStream()))
                        return await leitor.ReadToEndAsync();
                }
            }
        }

        static CoreWebView2WebErrorStatus Traduzir(WebExceptionStatus status) {
            switch (status) {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.KeepAliveFailure: return CoreWebView2WebErrorStatus.Disconnected;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}
