#!/usr/bin/env python3
# Stand-in für Mail Guard, die zentrale Sperrliste des Herstellers, und seinen Abgleich der vertrauten Absender (nur 127.0.0.1).
# Ein Konto entsteht bei der ersten Anmeldung einer Adresse und hat seine Sperrliste (Adressen und Domains) und das Kalenderkonto,
# das der Dienst anbietet (Aufruf: guard.py PORT KALENDER-ADRESSE BENUTZER KENNWORT). Vertraute Listen gehören einem Benutzer,
# dessen Kennwort die erste Anfrage unter seinem Namen festlegt.
import base64, hashlib, html, json, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

kalender = dict(zip(("adresse", "benutzer", "kennwort"), sys.argv[2:5]))
konten, zugaenge, anmeldungen, vertraut = {}, {}, {}, {}   # Adresse -> Sperrliste, Zugang -> Adresse, Code -> Anmeldung, Name -> Liste
sperre = threading.Lock()
gueltig = re.compile(r"^([^@\s]+@)?[^@\s.]+(\.[^@\s.]+)+$")

class Guard(BaseHTTPRequestHandler):
    def antworten(self, daten, code=200, art="application/json"):
        roh = (daten if isinstance(daten, str) else json.dumps(daten)).encode()
        self.send_response(code)
        self.send_header("Connection", "close")   # sonst nimmt Monos HttpClient die geschlossene Verbindung noch einmal
        self.send_header("Content-Type", art + "; charset=utf-8")
        self.send_header("Content-Length", str(len(roh)))
        self.end_headers()
        self.wfile.write(roh)

    def bearbeiten(self, art):
        pfad = self.path.strip("/").split("/")
        inhalt = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        kopf = self.headers.get("Authorization", "")
        with sperre:
            if pfad == ["anmeldung"] and art == "POST":
                code = secrets.token_urlsafe(12)
                anmeldungen[code] = {"adresse": str(inhalt.get("adresse", "")).strip().lower()}
                return self.antworten({"code": code, "url": f"http://{self.headers['Host']}/anmelden/{code}"})
            if len(pfad) == 2 and pfad[1] in anmeldungen:
                a = anmeldungen[pfad[1]]
                if pfad[0] == "anmelden":   # die Seite, die der Benutzer im Browser öffnet: sie schließt die Anmeldung ab
                    konten.setdefault(a["adresse"], [])
                    a["zugang"] = secrets.token_hex(16)
                    zugaenge[a["zugang"]] = a["adresse"]
                    return self.antworten(f"<p>Mail Guard: angemeldet als {html.escape(a['adresse'])}.</p>", art="text/html")
                if "zugang" not in a: return self.antworten({"status": "wartet"})
                del anmeldungen[pfad[1]]
                return self.antworten({"status": "fertig", "adresse": a["adresse"], "zugang": a["zugang"], "kalender": kalender})
            if pfad == ["vertraut"]:
                name, _, kennwort = base64.b64decode(kopf[6:] or "").decode().partition(":")
                schluessel = hashlib.sha256(kennwort.encode()).hexdigest()
                benutzer = vertraut.setdefault(name, {"kennwort": schluessel, "liste": []})
                if not name or benutzer["kennwort"] != schluessel: return self.antworten({"fehler": "Name oder Kennwort falsch."}, 401)
                if art == "PUT": benutzer["liste"] = list(inhalt.get("liste", []))
                return self.antworten({"liste": benutzer["liste"]})
            if kopf[7:] not in zugaenge: return self.antworten({"fehler": "Mail Guard kennt diesen Zugang nicht."}, 401)
            liste = konten[zugaenge[kopf[7:]]]
            eintraege = [e for e in (str(e).strip().lstrip("@").lower() for e in inhalt.get("eintraege", [])) if gueltig.match(e)]
            if pfad == ["sperren"]: geaendert = [e for e in dict.fromkeys(eintraege) if e not in liste]; liste += geaendert
            elif pfad == ["entsperren"]: geaendert = [e for e in dict.fromkeys(eintraege) if e in liste]; liste[:] = [e for e in liste if e not in geaendert]
            elif pfad == ["sperrliste"]: geaendert = []
            else: return self.antworten({"fehler": "Unbekannte Anfrage."}, 404)
            self.antworten({"geaendert": geaendert, "liste": liste})

    def do_GET(self): self.bearbeiten("GET")
    def do_POST(self): self.bearbeiten("POST")
    def do_PUT(self): self.bearbeiten("PUT")
    def log_message(self, *a): pass

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Guard).serve_forever()
