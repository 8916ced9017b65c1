using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DranoRex
{
    static class Programa
    {
        // Um app por pessoa: quem abrir depois avisa este aqui e sai.
        static readonly string Canal = "DranoRex.App." + Environment.UserName;
        public static bool Desenvolvedor;

        [STAThread]
        static int Main(string[] args)
        {
            // This must be hooked before any WebView2 type is touched. Otherwise the runtime looks
            // for the WebView2 assemblies beside the executable and fails when they are absent.
            AppDomain.CurrentDomain.AssemblyResolve += CarregarEmbutida;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string pedido = null;
            bool desinstalar = false, doAtalho = false, dev = false, silencioso = false, apagarDados = false;
            // O link do protocolo que o Windows nos entrega e as opções da
            // linha de comando.
            foreach (string a in args)
                if (a.StartsWith("dranorex:", StringComparison.OrdinalIgnoreCase))
                    pedido = a;
                else if (a == "--desinstalar") desinstalar = true;
                else if (a == "--abrir") doAtalho = true;
                else if (a == "--dev") dev = true;
                else if (a == "--silencioso") silencioso = true;
                else if (a == "--apagar-dados") apagarDados = true;
            Desenvolvedor = dev;
            // A silent uninstall shows no dialog at all. Whether the saved data is also erased
            // depends only on "--apagar-dados".
            if (desinstalar && silencioso) { Instalacao.Desinstalar(apagarDados); return 0; }
            if (desinstalar) return Desinstalar();
            // A silent install runs only from an uninstalled copy and reports no progress. Any
            // exception during install becomes exit code 2.
            if (silencioso && !Instalacao.RodandoInstalado()) {
                try { Instalacao.Instalar(true, (pct, msg) => { }); return 0; }
                catch { return 2; }
            }
            // Opening from the shortcut ("--abrir") or from a protocol link skips the install
            // offer, even when not installed.
            if (!Instalacao.RodandoInstalado() && !doAtalho && pedido == null) {
                // Aberto à mão, sem instalação: oferece a instalação. Quem já
                // está instalado segue direto.
                Application.Run(new JanelaDoInstalador());
                return 0;
            }
            // The mutex is in the Local namespace, so each Windows session gets one owner. A later
            // process never opens a window: it forwards the link, or "abrir" when there is none,
            // and exits.
            using (Mutex dono = new Mutex(true, @"Local\DranoRex.App", out bool primeiro)) {
                if (!primeiro) { EntregarParaAberto(pedido ?? "abrir"); return 0; }
                return AbrirApp(pedido);
            }
        }

        // Separado do Main de propósito: as bibliotecas do WebView2 só são
        // carregadas quando este método roda, depois que o Main já ligou a
        // busca pelas embutidas.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int AbrirApp(string pedido)
        {
            Uri site = Site();
            PrepararMotor();
            JanelaPrincipal janela = new JanelaPrincipal(site, pedido);
            // The listener runs on a background thread so it never keeps the process alive after
            // the main window closes.
            new Thread(() => Escutar(janela)) { IsBackground = true }.Start();
            Application.Run(janela);
            return 0;
        }

        // O endereço pode ser trocado pela variável DRANOREX_APP_URL.
        static Uri Site()
        {
            string forcado = Environment.GetEnvironmentVariable("DRANOREX_APP_URL");
            // Only an absolute http or https address is accepted. Any other value, or an
            // unparseable one, falls back to the fixed site.
            if (!string.IsNullOrEmpty(forcado) && Uri.TryCreate(forcado, UriKind.Absolute, out Uri forcadoUri)
                && (forcadoUri.Scheme == "https" || forcadoUri.Scheme == "http"))
                return forcadoUri;
            return new Uri("https://dranorex.com.br/");
        }

        static string Arquitetura()
        {
            // A missing variable or an unknown architecture falls through to "x86".
            string a = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "")
                .ToUpperInvariant();
            if (a == "ARM64") return "arm64";
            if (a == "AMD64") return "x64";
            return "x86";
        }

        // O WebView2Loader.dll fica numa subpasta "x64"/"x86"/"arm64" ao lado do
        // executável. Se ela não existir, a cópia embutida é extraída para a
        // pasta de dados e usada de lá.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void PrepararMotor()
        {
            string cpu = Arquitetura();
            string motor = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), cpu);
            // When the side folder lacks the loader, File.Create overwrites the extracted copy on
            // every start. So the data folder always holds the embedded version.
            if (!File.Exists(Path.Combine(motor, "WebView2Loader.dll"))) {
                motor = Path.Combine(Instalacao.PastaDeDados, "motor", cpu);
                Directory.CreateDirectory(motor);
                string carregador = Path.Combine(motor, "WebView2Loader.dll");
                using (Stream embutido = Assembly.GetExecutingAssembly().GetManifestResourceStream(cpu + ".WebView2Loader.dll"))
                {
                    using (FileStream arquivo = File.Create(carregador))
                    {
                        embutido.CopyTo(arquivo);
                    }
                }
            }
            // This must run before any WebView2 environment is created. It only sets where the
            // loader is searched for.
            CoreWebView2Environment.SetLoaderDllFolderPath(motor);
        }

        // As bibliotecas do WebView2 vão embutidas dentro do executável, assim
        // ele não precisa dos .dll ao lado dele.
        static Assembly CarregarEmbutida(object sender, ResolveEventArgs e)
        {
            string nome = new AssemblyName(e.Name).Name + ".dll";
            // Returning null for any other name lets the runtime continue its normal search.
            if (nome != "Microsoft.Web.WebView2.Core.dll" &&
                nome != "Microsoft.Web.WebView2.WinForms.dll")
                return null;
            using (Stream embutido = Assembly.GetExecutingAssembly().GetManifestResourceStream(nome))
            {
                if (embutido == null) return null;
                using (MemoryStream memoria = new MemoryStream())
                {
                    embutido.CopyTo(memoria);
                    // The assembly is loaded from bytes, so no copy of it is ever written to disk.
                    return Assembly.Load(memoria.ToArray());
                }
            }
        }

        public static string CodigoDoPedido(string pedido)
        {
            if (string.IsNullOrEmpty(pedido)) return null;
            Match casa = Regex.Match(pedido, @"^dranorex://entrar/?\?codigo=([A-Za-z0-9_\-]{20,128})$",
                RegexOptions.IgnoreCase);
            return casa.Success ? casa.Groups[1].Value
                : null;
        }

        static void EntregarParaAberto(string pedido)
        {
            try
            {
                // Quem está chamando não é o dono do foreground (é o Explorer/navegador),
                // então o processo novo libera a janela aberta para vir à frente.
                Nativo.AllowSetForegroundWindow(Nativo.ASFW_ANY);
                using (NamedPipeClientStream canal = new NamedPipeClientStream(".", Canal, PipeDirection.Out))
                {
                    // If no server answers within 3000 ms, Connect throws. The catch below then
                    // drops the request.
                    canal.Connect(3000);
                    // O pedido é o link inteiro.
                    byte[] bytes = Encoding.UTF8.GetBytes(pedido);
                    canal.Write(bytes, 0, bytes.Length);
                }
            }
            catch
            {
                // Se o dono sumir entre um segundo e outro, o pedido atrasado não importa mais.
            }
        }

        static void Escutar(JanelaPrincipal janela)
        {
            while (true) {
                try
                {
                    // Instância nova a cada volta: cada pedido chega numa conexão própria.
                    using (NamedPipeServerStream canal = new NamedPipeServerStream(Canal, PipeDirection.In, maxNumberOfServerInstances: 1))
                    {
                        canal.WaitForConnection();
                        using (StreamReader leitor = new StreamReader(canal, Encoding.UTF8))
                        {
                            string pedido = leitor.ReadToEnd();
                            // Anything over 512 characters is dropped without a reply. The using
                            // blocks still dispose the pipe before the next loop.
                            if (pedido.Length > 512) continue;
                            // TratarPedido must run on the UI thread. BeginInvoke returns at once,
                            // so the listener goes back to waiting without blocking on the window.
                            janela.BeginInvoke((MethodInvoker)delegate { janela.TratarPedido(pedido); });
                        }
                    }
                }
                catch
                {
                    // Se algo falhar, segue escutando depois de uma pausa.
                    Thread.Sleep(500);
                }
            }
        }

        static int Desinstalar()
        {
            // Declining returns 1 and leaves everything installed.
            if (MessageBox.Show("Desinstalar a DranoRex deste computador?\n\nSó o app sai daqui: sua conta e suas aplicações continuam no ar.",
                "Desinstalar DranoRex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;
            // Answering No removes only the app and keeps the saved login and data.
            DialogResult resposta = MessageBox.Show("Apagar também o login salvo e os dados do app neste computador?",
                "Desinstalar DranoRex", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            Instalacao.Desinstalar(resposta == DialogResult.Yes);
            MessageBox.Show("A DranoRex foi desinstalada.", "DranoRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }
}
