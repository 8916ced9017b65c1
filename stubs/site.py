#!/usr/bin/env python3
"""Stand-in (stub) do servidor do painel da DranoRex, que não existe aqui.

Uso: python3 stubs/site.py PORTA  (escuta em 127.0.0.1:PORTA)
Todo caminho responde uma página HTML cujo <title> é o caminho pedido;
/api/app/entrar?codigo=... redireciona para /dashboard, como o login pelo link do app."""
import html
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Pagina(BaseHTTPRequestHandler):
    def do_GET(self):
        partes = urlsplit(self.path)
        if partes.path == "/api/app/entrar" and parse_qs(partes.query).get("codigo"):
            self.send_response(302)
            self.send_header("Location", "/dashboard")
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        nome = html.escape(self.path)
        corpo = f"<!doctype html><html><head><meta charset=\"utf-8\"><title>{nome}</title></head><body><h1>{nome}</h1></body></html>"
        dados = corpo.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Pagina).serve_forever()
