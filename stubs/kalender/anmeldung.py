#!/usr/bin/env python3
# Stand-in für die Anmeldung beim Kalender-Anbieter (Login Flow v2 wie bei Nextcloud), nur 127.0.0.1: die Anmeldeseite prüft
# Benutzer und Kennwort am CalDAV-Server (Radicale) und gibt dieses Konto heraus. Liefert auch die Abo-Dateien eines Ordners aus.
import base64, json, secrets, sys, urllib.error, urllib.parse, urllib.request
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

port, caldav, ordner = int(sys.argv[1]), sys.argv[2], sys.argv[3]
pfad = "/index.php/login/v2"
konten = {}  # Token -> None, bis im Browser angemeldet, dann das Konto

class Anmeldung(SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    def __init__(self, *a, **k): super().__init__(*a, directory=ordner, **k)

    def antwort(self, code, daten):
        b = (daten if isinstance(daten, str) else json.dumps(daten)).encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/html; charset=utf-8" if isinstance(daten, str) else "application/json")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        if not self.path.startswith(pfad + "/flow/"): return super().do_GET()
        self.antwort(200, '<form method="post"><input name="user"><input name="password" type="password"><button>Anmelden</button></form>')

    def do_POST(self):
        daten = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        feld = lambda n: daten.get(n, [""])[0]
        if self.path == pfad:
            token = secrets.token_hex(16)
            konten[token] = None
            basis = f"http://127.0.0.1:{port}{pfad}"
            return self.antwort(200, {"poll": {"token": token, "endpoint": basis + "/poll"}, "login": f"{basis}/flow/{token}"})
        if self.path == pfad + "/poll":
            konto = konten.get(feld("token"))
            return self.antwort(200, konten.pop(feld("token"))) if konto else self.antwort(404, {})
        token = self.path.rsplit("/", 1)[-1]
        if token not in konten: return self.antwort(404, "Unbekannte Anmeldung.")
        # Die Anmeldung gilt, wenn der CalDAV-Server Benutzer und Kennwort annimmt.
        schluessel = base64.b64encode(f"{feld('user')}:{feld('password')}".encode()).decode()
        try: urllib.request.urlopen(urllib.request.Request(caldav, method="PROPFIND", headers={"Depth": "0", "Authorization": "Basic " + schluessel})).close()
        except urllib.error.HTTPError: return self.antwort(403, "Benutzer oder Kennwort falsch.")
        konten[token] = {"server": caldav, "loginName": feld("user"), "appPassword": feld("password")}
        self.antwort(200, "Angemeldet. Zurück zu LanviNia.")

    def log_message(self, *a): pass

ThreadingHTTPServer(("127.0.0.1", port), Anmeldung).serve_forever()
