using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DranoRex
{
    // Instalação por pessoa, sem administrador: um arquivo só, o link dranorex:, o atalho e a
    // entrada em "Programas instalados", tudo dentro do usuário.
    static class Instalacao
    {
        static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Os dados (login salvo do WebView2, motor\) ficam longe do app, para a desinstalação
        // poder mantê-los.
        public static readonly string PastaDeDados = Path.Combine(Local, "DranoRex");
        static readonly string PastaDoApp = Path.Combine(Local, "Programs", "DranoRex");
        static readonly string Executavel = Path.Combine(PastaDoApp, "DranoRex.exe");
        const string ChaveDoLink = @"Software\Classes\dranorex";
        const string ChaveDaDesinstalacao = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DranoRex";

        // O Mono não dá pasta de menu Iniciar: sem ela, não há atalho a fazer.
        static string Atalho()
        {
            string menu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            return menu == "" ? null : Path.Combine(menu, "DranoRex.lnk");
        }

        public static bool RodandoInstalado()
        {
            return string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(Executavel),
                StringComparison.OrdinalIgnoreCase);
        }

        public static void Instalar(bool silencioso, Action<int, string> progresso)
        {
            progresso(10, "Copiando o app…");
            Directory.CreateDirectory(PastaDoApp);
            File.Copy(Application.ExecutablePath, Executavel, true);

            // É assim que o Windows entrega ao Main o link dranorex:// de entrada.
            progresso(35, "Registrando os links dranorex://…");
            using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(ChaveDoLink))
            {
                chave.SetValue("", "URL:DranoRex");
                chave.SetValue("URL Protocol", "");
                using (RegistryKey comando = chave.CreateSubKey(@"shell\open\command"))
                    comando.SetValue("", "\"" + Executavel + "\" \"%1\"");
            }

            progresso(60, "Criando o atalho no menu Iniciar…");
            string atalho = Atalho();
            if (atalho != null)
            {
                // O objeto de atalho do próprio shell do Windows.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic lnk = shell.CreateShortcut(atalho);
                lnk.TargetPath = Executavel;
                lnk.Arguments = "--abrir";
                lnk.Save();
            }

            progresso(80, "Registrando nos programas instalados…");
            using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(ChaveDaDesinstalacao))
            {
                chave.SetValue("DisplayName", "DranoRex");
                chave.SetValue("DisplayVersion", "5.0");
                chave.SetValue("Publisher", "DranoRex");
                chave.SetValue("DisplayIcon", Executavel);
                chave.SetValue("InstallLocation", PastaDoApp);
                chave.SetValue("UninstallString", "\"" + Executavel + "\" --desinstalar");
                chave.SetValue("QuietUninstallString", "\"" + Executavel + "\" --desinstalar --silencioso");
            }

            progresso(100, "Pronto.");
            if (!silencioso) Process.Start(new ProcessStartInfo(Executavel, "--abrir") { UseShellExecute = false });
        }

        public static void Desinstalar(bool apagarDados)
        {
            string atalho = Atalho();
            if (atalho != null) File.Delete(atalho);
            Registry.CurrentUser.DeleteSubKeyTree(ChaveDoLink, false);
            Registry.CurrentUser.DeleteSubKeyTree(ChaveDaDesinstalacao, false);
            if (apagarDados)
            {
                // O login salvo e os dados do app, e a posição da janela que a JanelaPrincipal guarda.
                if (Directory.Exists(PastaDeDados)) Directory.Delete(PastaDeDados, true);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\DranoRex", false);
            }
            if (!Directory.Exists(PastaDoApp)) return;
            try { Directory.Delete(PastaDoApp, true); }
            catch (Exception erro) when (erro is IOException || erro is UnauthorizedAccessException)
            {
                // No Windows o exe instalado não apaga a si mesmo enquanto roda: um processo curto
                // espera este sair e apaga a pasta.
                string comando = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; " +
                    "Remove-Item -LiteralPath '" + PastaDoApp.Replace("'", "''") + "' -Recurse -Force";
                Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" + comando + "\"")
                    { UseShellExecute = false, CreateNoWindow = true });
            }
        }
    }
}
