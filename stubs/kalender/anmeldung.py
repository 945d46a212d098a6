#!/usr/bin/env python3
# Stand-in für die Anmeldung beim Kalender-Anbieter (Login Flow v2 wie bei Nextcloud), nur 127.0.0.1: die Anmeldeseite prüft
# Benutzer und Kennwort am CalDAV-Server (Radicale) und gibt dieses Konto heraus. Liefert auch die Abo-Dateien eines Ordners aus.
import base64, json, secrets, sys, urllib.error, urllib.parse, urllib.request
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

port, caldav, ordner = int(sys.argv[1]), sys.argv[2], sys.argv[3]
basis = f"http://127.0.0.1:{port}/index.php/login/v2"
konten = {}  # Token -> None, bis im Browser angemeldet, dann das Konto

class Anmeldung(SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    def __init__(self, *a, **k): super().__init__(*a, directory=ordner, **k)

    def antwort(self, code, text, typ="application/json"):
        b = (text if typ != "application/json" else json.dumps(text)).encode()
        self.send_response(code)
        self.send_header("Content-Type", typ + "; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        if not self.path.startswith(basis[basis.index("/index"):] + "/flow/"): return super().do_GET()
        self.antwort(200, '<form method="post">Benutzer <input name="user"> Kennwort <input name="password" type="password">'
                          '<button>Anmelden</button></form>', "text/html")

    def do_POST(self):
        daten = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        feld = lambda n: daten.get(n, [""])[0]
        if self.path == "/index.php/login/v2":
            token = secrets.token_hex(16)
            konten[token] = None
            return self.antwort(200, {"poll": {"token": token, "endpoint": basis + "/poll"}, "login": f"{basis}/flow/{token}"})
        if self.path == "/index.php/login/v2/poll":
            konto = konten.get(feld("token"))
            if konto: del konten[feld("token")]
            return self.antwort(200, konto) if konto else self.antwort(404, {})
        token = self.path.rsplit("/", 1)[-1]
        if token not in konten: return self.antwort(404, "<p>Unbekannte Anmeldung.</p>", "text/html")
        # Die Anmeldung gilt, wenn der CalDAV-Server Benutzer und Kennwort annimmt.
        anfrage = urllib.request.Request(caldav, method="PROPFIND", headers={"Depth": "0", "Authorization": "Basic "
            + base64.b64encode(f"{feld('user')}:{feld('password')}".encode()).decode()})
        try: urllib.request.urlopen(anfrage).close()
        except urllib.error.HTTPError: return self.antwort(403, "<p>Benutzer oder Kennwort falsch.</p>", "text/html")
        konten[token] = {"server": caldav, "loginName": feld("user"), "appPassword": feld("password")}
        self.antwort(200, "<p>Angemeldet. Zurück zu LanviNia.</p>", "text/html")

    def log_message(self, *a): pass

ThreadingHTTPServer(("127.0.0.1", port), Anmeldung).serve_forever()
