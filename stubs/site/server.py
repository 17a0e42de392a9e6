#!/usr/bin/env python3
"""Stand-in for the web app at app-site.example: an HTTPS server on 127.0.0.1 at the port given,
with a self-signed certificate made by openssl. Every path gets one page showing the path, the
User-Agent received, and a link of each kind the shell tells apart."""
import html, http.server, os, ssl, subprocess, sys, tempfile

PAGE = """<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Stand Firm</title></head><body>
<p>Path: {path}</p>
<p>Agent: {agent}</p>
<a href="/same">Same site</a>
<a href="/blank" target="_blank">Same site, new window</a>
<a href="https://notapp-site.example/">Outside</a>
<a href="https://notapp-site.example/blank" target="_blank">Outside, new window</a>
<a href="mailto:help@app-site.example">Mail</a>
<a href="ftp://files.app-site.example/">Other scheme</a>
</body></html>
"""


class Page(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = PAGE.format(path=html.escape(self.path), agent=html.escape(self.headers["User-Agent"] or "")).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.end_headers()
        self.wfile.write(body)


folder = tempfile.mkdtemp()
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=app-site.example",
                "-keyout", key, "-out", cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Page)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving app-site.example on 127.0.0.1:" + sys.argv[1], flush=True)
server.serve_forever()
