/*
 * Builds the self-contained HTML pages the app shows in place of the site. Montar joins four
 * things into one document: a shared dark stylesheet, the embedded icon as a data URI, a body
 * fragment and a script. SemConexao makes an offline page that keeps trying to reach a given
 * address. NoNavegador makes a page whose buttons message the hosting WebView2. The icon is read
 * from the assembly once and kept in a static field for every later page.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace DranoRex
{
    static class Paginas
    {
        const string Estilo =
"\n" +
":root{color-scheme:dark}*{box-sizing:border-box}html,body{height:100%;margin:0}\n" +
"body{background:#000;color:#f4f4f5;font-family:'Segoe UI Variable Text','Segoe UI',system-ui,sans-serif;display:flex;align-items:center;justify-content:center;padding:24px;-webkit-font-smoothing:antialiased;overflow:hidden;user-select:none}\n" +
"body::before{content:'';position:fixed;inset:-20%;z-index:-1;background:radial-gradient(ellipse 50% 40% at 50% 42%,rgba(225,29,46,.22),transparent 70%)}\n" +
"main{width:100%;max-width:380px;text-align:center}\n" +
".marca{width:96px;height:96px;border-radius:24px;display:block;margin:0 auto 26px;box-shadow:0 0 0 1px rgba(255,255,255,.08),0 24px 60px -18px rgba(225,29,46,.55)}\n" +
".sinal{display:inline-flex;align-items:center;gap:8px;margin-bottom:14px;padding:6px 12px;border-radius:999px;font-size:12px;font-weight:600;color:#fca5a5;background:rgba(225,29,46,.12);border:1px solid rgba(225,29,46,.28)}\n" +
".sinal i{width:7px;height:7px;border-radius:50%;background:#ff2d4a;animation:p 1.6s ease-in-out infinite}@keyframes p{50%{opacity:.25}}\n" +
"h1{margin:0 0 10px;font-size:24px;font-weight:800;letter-spacing:-.02em}\n" +
"p{margin:0;font-size:14px;line-height:1.6;color:#a1a1aa}\n" +
"button{margin-top:26px;width:100%;padding:13px 18px;border:0;border-radius:12px;cursor:pointer;font:inherit;font-size:15px;font-weight:700;color:#fff;background:linear-gradient(180deg,#ff2d4a,#c8102e);box-shadow:0 12px 30px -12px rgba(225,29,46,.8),inset 0 1px 0 rgba(255,255,255,.25)}\n" +
"button:hover{filter:brightness(1.08)}button:active{transform:scale(.985)}\n" +
"button.sec{margin-top:10px;background:rgba(255,255,255,.06);box-shadow:inset 0 0 0 1px rgba(255,255,255,.1);font-weight:600;color:#d4d4d8}\n" +
"small{display:block;margin-top:14px;font-size:12px;color:#71717a}";

        /// <summary>
        /// Null until the first Marca call, then holds the complete data URI reused by every page.
        /// </summary>
        static string marca;

        // O ícone oficial, embutido: as páginas avulsas não pedem imagem nenhuma
        // à internet.
        static string Marca()
        {
            if (marca != null) return marca;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("marca.jpg")) {
                // The resource is copied into memory because Convert.ToBase64String needs a byte
                // array. The result is prefixed as a JPEG data URI, so the page needs no image
                // file or request.
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); marca = "data:image/jpeg;base64," + Convert.ToBase64String(m.ToArray()); }
            }
            return marca;
        }

        /// <summary>
        /// titulo, corpo and script are concatenated as given, with no escaping, so callers pass
        /// ready HTML and JavaScript. Only SemConexao encodes its outside input first.
        /// </summary>
        static string Montar(string titulo, string corpo, string script)
        {
            return
"<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>" + titulo + "</title><style>" + Estilo +
"</style></head><body><main><img class=\"marca\" alt=\"\" src=\"" + Marca() + "\">" + corpo +
"</main><script>" + script + "</script></body></html>";
        }

        public static string SemConexao(string destino)
        {
            // The address goes inside a double-quoted data-url attribute, so it is HTML-encoded
            // and apostrophes are also turned into &#39;. For example, a&b becomes a&amp;b, and
            // the browser decodes it back when the script reads dataset.url.
            string link = WebUtility.HtmlEncode(destino).Replace("'", "&#39;");
            // The script navigates to the address in three cases: when the button is clicked, when
            // the browser fires 'online', or when the periodic probe succeeds. The probe runs
            // every 8000 ms, but only while navigator.onLine is true, as a no-cors, no-store
            // fetch; a failed fetch is ignored. The button is disabled before leaving so it cannot
            // be clicked again.
            return Montar("Sem conexão · DranoRex",
                "<div class=\"sinal\"><i></i>Sem conexão</div>" +
                "<h1>Você está offline</h1>" +
                "<p>O app da DranoRex precisa de internet para mostrar o painel. Suas aplicações continuam no ar normalmente.</p>" +
                "<button id=\"t\" data-url=\"" + link + "\">Tentar de novo</button>" +
                "<small>Assim que a conexão voltar, esta tela some sozinha.</small>",
                "var b=document.getElementById('t');function v(){b.disabled=true;b.textContent='Conectando…';location.href=b.dataset.url}b.onclick=v;" +
                "addEventListener('online',v);setInterval(function(){if(navigator.onLine)fetch(b.dataset.url,{mode:'no-cors',cache:'no-store'}).then(v,function(){})},8000);");
        }

        public static string NoNavegador()
        {
            // These buttons do not navigate. Each sends a fixed string, 'abrir-conectar' or
            // 'voltar', through chrome.webview.postMessage, leaving the action to the host window.
            return Montar("Continue no navegador · DranoRex",
                "<h1>Continue no seu navegador</h1>" +
                "<p>Abrimos a DranoRex no seu navegador para você entrar com o Google. Depois de entrar, clique em <b style=\"color:#f4f4f5\">Abrir o app</b> e a DranoRex entra sozinha aqui.</p>" +
                "<button id=\"a\">Abrir o navegador de novo</button>" +
                "<button class=\"sec\" id=\"v\">Voltar</button>",
                "document.getElementById('a').onclick=function(){chrome.webview.postMessage('abrir-conectar')};" +
                "document.getElementById('v').onclick=function(){chrome.webview.postMessage('voltar')};");
        }
    }
}
