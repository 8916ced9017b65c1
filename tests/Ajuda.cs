using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DranoRex.Testes
{
    // O código do app é interno: os testes o alcançam por reflexão.
    static class Ajuda
    {
        public static readonly Assembly App = Assembly.Load("DranoRex");
        const BindingFlags Todos = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // Como o Main: o WebView2 sai do exe antes de qualquer tipo dele ser tocado.
        static Ajuda()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (ResolveEventHandler)Delegate.CreateDelegate(
                typeof(ResolveEventHandler), App.GetType("DranoRex.Programa").GetMethod("CarregarEmbutida", Todos));
        }

        public static void Preparar() { }

        public static object Chamar(string tipo, string metodo, params object[] args)
        {
            return App.GetType("DranoRex." + tipo).GetMethod(metodo, Todos).Invoke(null, args);
        }

        public static object Chamar(object alvo, string metodo, params object[] args)
        {
            return alvo.GetType().GetMethod(metodo, Todos).Invoke(alvo, args);
        }

        public static object Campo(object alvo, string nome)
        {
            return alvo.GetType().GetField(nome, Todos).GetValue(alvo);
        }

        // A janela como o AbrirApp a monta, na thread do teste, ainda sem mostrar.
        public static Form Janela(Uri site, string pedido)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Chamar("Programa", "PrepararMotor");
            return (Form)Activator.CreateInstance(App.GetType("DranoRex.JanelaPrincipal"), site, pedido);
        }

        public static Form AbrirJanela(Uri site, string pedido)
        {
            var janela = Janela(site, pedido);
            janela.Show();
            return janela;
        }

        // A janela com o motor pronto e sem rede: cada navegação que ela começa vai para idas e é
        // cancelada, menos as páginas do próprio app (about:).
        public static Form JanelaSemRede(string site, List<string> idas)
        {
            var janela = Janela(new Uri(site), null);
            Web(janela).EnsureCoreWebView2Async(null);
            Web(janela).CoreWebView2.NavigationStarting += (s, e) =>
            {
                idas.Add(e.Uri);
                e.Cancel = !e.Uri.StartsWith("about:");
            };
            janela.Show();
            return janela;
        }

        // Um programa com o nome do link numa pasta do PATH: o Mono o roda se o link chegar ao shell.
        // Devolve o arquivo que ele cria ao rodar.
        public static string ProgramaDoLink(string link)
        {
            string programa = Path.Combine(Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME"), Path.GetRandomFileName())).FullName, link);
            File.WriteAllText(programa, "#!/bin/sh\ntouch \"$0.aberto\"\n");
            Process.Start("chmod", "+x \"" + programa + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(programa) + ":" + Environment.GetEnvironmentVariable("PATH"));
            return programa + ".aberto";
        }

        public static WebView2 Web(Form janela) { return (WebView2)Campo(janela, "web"); }

        public static bool Esperar(Func<bool> pronto)
        {
            var relogio = Stopwatch.StartNew();
            while (!pronto() && relogio.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return pronto();
        }
    }

    // Site de teste em 127.0.0.1: o <title> é o ?titulo= do pedido, ou o caminho.
    sealed class SiteDeTeste : IDisposable
    {
        readonly HttpListener ouvinte = new HttpListener();
        public readonly Uri Endereco;

        public SiteDeTeste()
        {
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Endereco = new Uri("http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/");
            livre.Stop();
            ouvinte.Prefixes.Add(Endereco.ToString());
            ouvinte.Start();
            new Thread(() =>
            {
                try { while (true) Responder(ouvinte.GetContext()); } catch { }
            }) { IsBackground = true }.Start();
        }

        static void Responder(HttpListenerContext contexto)
        {
            string titulo = contexto.Request.QueryString["titulo"] ?? contexto.Request.Url.AbsolutePath;
            byte[] corpo = Encoding.UTF8.GetBytes("<html><head><title>" + titulo + "</title></head></html>");
            contexto.Response.ContentType = "text/html; charset=utf-8";
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }

        public void Dispose() { ouvinte.Close(); }
    }
}
