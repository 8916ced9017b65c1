/*
 * Tests that run the installer window and the program's entry points, then check the effects on
 * disk under LocalApplicationData and in the current user's registry. The tests share that
 * per-user folder, the registry keys and process-wide environment variables. Each test that
 * changes an environment variable clears it again at its end. The private members are reached
 * through helpers from Ajuda by class and member name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static DranoRex.Testes.Ajuda;

namespace DranoRex.Testes
{
    public class ProgramaTestes
    {
        /// <summary>
        /// The install folder, the data folder and the engine folder all sit under this per-user
        /// root.
        /// </summary>
        static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        const string ChaveDaDesinstalacao = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DranoRex";

        /// <summary>
        /// xUnit builds a new instance for each test, so Preparar runs before every one of them.
        /// </summary>
        public ProgramaTestes() { Preparar(); }

        /// <summary>
        /// Wraps the program's entry point so each call reads like a command line and returns its
        /// exit code as an int.
        /// </summary>
        static int Main(params string[] opcoes) { return (int)Chamar("Programa", "Main", (object)opcoes); }

        // Instala pela janela do instalador e pelo --silencioso; desinstala em
        // silêncio, com e sem --apagar-dados.
        [Fact]
        public void InstalaEDesinstalaParaOUsuario()
        {
            string pasta = Path.Combine(Local, "Programs", "DranoRex"), exe = Path.Combine(pasta, "DranoRex.exe");
            // The data folder is kept apart from the install folder, so an uninstall can remove
            // one and keep the other.
            string dados = Path.Combine(Local, "DranoRex");

            // Instalar(false) abre a cópia instalada: aqui ela é uma cópia do xunit.console, que sai
            // com erro por conta própria (a falha dela aparece no log, fora do teste).
            var instalador = (Form)Activator.CreateInstance(App.GetType("DranoRex.JanelaDoInstalador"));
            // The form is shown first, because PerformClick does nothing on a button that cannot
            // be selected.
            instalador.Show();
            ((Button)Campo(instalador, "instalar")).PerformClick();
            // The window disposing itself is the sign that the install has finished.
            Assert.True(Esperar(() => instalador.IsDisposed));
            Assert.True(File.Exists(exe));
            // This is false because the process running the test is not the installed copy.
            Assert.False((bool)Chamar("Instalacao", "RodandoInstalado"));
            // The link handler must quote both the exe path and "%1", so paths and links with
            // spaces reach the program whole.
            using (var comando = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dranorex\shell\open\command"))
                Assert.Equal("\"" + exe + "\" \"%1\"", comando.GetValue(""));
            using (var entrada = Registry.CurrentUser.OpenSubKey(ChaveDaDesinstalacao))
                Assert.Equal("\"" + exe + "\" --desinstalar --silencioso", entrada.GetValue("QuietUninstallString"));

            // User data and a saved window setting are created so the next uninstall, without
            // --apagar-dados, can be shown to leave both in place.
            Directory.CreateDirectory(dados);
            using (var chave = Registry.CurrentUser.CreateSubKey(@"Software\DranoRex"))
                chave.SetValue("Janela", "50,60,700,640,0");
            Assert.Equal(0, Main("--desinstalar", "--silencioso"));
            Assert.False(Directory.Exists(pasta));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\dranorex"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ChaveDaDesinstalacao));
            Assert.True(Directory.Exists(dados));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\DranoRex"));

            Assert.Equal(0, Main("--silencioso"));
            Assert.True(File.Exists(exe));
            // With --apagar-dados, the data folder and Software\DranoRex go as well.
            Assert.Equal(0, Main("--desinstalar", "--silencioso", "--apagar-dados"));
            Assert.False(Directory.Exists(pasta));
            Assert.False(Directory.Exists(dados));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\DranoRex"));

            // Um arquivo no lugar da pasta do app faz a instalação falhar.
            File.WriteAllText(pasta, "");
            // Exit code 2 is the failed install. The finally removes the blocking file so later
            // installs can create the folder.
            try { Assert.Equal(2, Main("--silencioso")); }
            finally { File.Delete(pasta); }
        }

        // Só um endereço http ou https absoluto troca o site.
        [Fact]
        public void SiteSoTrocaPorEnderecoHttp()
        {
            // Each pair is an input value and the expected site. ftp and a bare host are both
            // rejected and give the fallback address.
            foreach (var (valor, site) in new[]
            {
                ("http://127.0.0.1:8123/", "http://127.0.0.1:8123/"),
                ("https://exemplo.test/painel", "https://exemplo.test/painel"),
                ("ftp://exemplo.test/", "https://dranorex.com.br/"),
                ("exemplo.test", "https://dranorex.com.br/"),
            })
            {
                Environment.SetEnvironmentVariable("DRANOREX_APP_URL", valor);
                Assert.Equal(new Uri(site), Chamar("Programa", "Site"));
            }
            // Clearing the variable lets later code see the unset case.
            Environment.SetEnvironmentVariable("DRANOREX_APP_URL", null);
        }

        // Só o link de entrada com 20 a 128 caracteres permitidos, e nada depois, tem código.
        [Fact]
        public void CodigoSoDoLinkDeEntrada()
        {
            // This code has 21 characters from letters, digits, "_" and "-". The rejected links
            // have 19 characters, a "%", or text after the code.
            Assert.Equal("abcdefghij_KLMNOP-123", Chamar("Programa", "CodigoDoPedido", "dranorex://entrar?codigo=abcdefghij_KLMNOP-123"));
            foreach (string pedido in new[] { "dranorex://entrar?codigo=abcdefghij_KLMNOP-1", "dranorex://entrar?codigo=abcdefghij%KLMNOP-123",
                "dranorex://entrar?codigo=abcdefghij_KLMNOP-123&x=1" })
                Assert.Null(Chamar("Programa", "CodigoDoPedido", pedido));
        }

        // O WebView2 sai de dentro do exe: as bibliotecas pelo nome, o carregador para a
        // pasta de dados, na subpasta da arquitetura.
        [Fact]
        public void MotorSaiDeDentroDoExe()
        {
            // Each library is found by its simple name, even when the request carries a full
            // display name.
            foreach (string nome in new[] { "Microsoft.Web.WebView2.Core", "Microsoft.Web.WebView2.WinForms" })
                Assert.Equal(nome, ((Assembly)Chamar("Programa", "CarregarEmbutida", null,
                    new ResolveEventArgs(nome + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"))).GetName().Name);
            // The native loader is not one of the libraries, so no assembly comes back for it.
            Assert.Null(Chamar("Programa", "CarregarEmbutida", null, new ResolveEventArgs("x86.WebView2Loader")));

            string motor = Path.Combine(Local, "DranoRex", "motor");
            // Deleting the engine folder forces PrepararMotor to write the loader again.
            if (Directory.Exists(motor)) Directory.Delete(motor, true);
            // The match ignores case, as with "amd64". An unset variable and IA64 both fall back
            // to x86.
            foreach (var (variavel, cpu) in new[] { ("ARM64", "arm64"), ("amd64", "x64"), (null, "x86"), ("IA64", "x86") })
            {
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", variavel);
                Assert.Equal(cpu, Chamar("Programa", "Arquitetura"));
            }
            // AMD64 maps to x64, so the loader is expected in that subfolder.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            Chamar("Programa", "PrepararMotor");
            Assert.True(File.Exists(Path.Combine(motor, "x64", "WebView2Loader.dll")));
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
        }
    }
}
