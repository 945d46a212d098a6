#!/usr/bin/env python3
# Stand-in für die Server des Herstellers, die es hier nicht gibt: den Update-Server (/update/: eine neuere
# Version und ihre Datei mit Prüfsumme, /update/kaputt/ liefert sie unvollständig), den Kontoserver (/api/: Benutzer
# aus hersteller.json, Gerätecodes mit Ablauf, Namensanfragen, Datenpaket je Benutzer; wie der Lizenzserver kennt er
# keinen gültigen Token und lehnt Token und Handy-Kopplung ab) und die Teilen-Vorlage install.html (unter /kaputt/
# eine fehlerhafte). Aufruf: hersteller.py PORT; Zustand nur im Speicher.
import hashlib, html, json, os, re, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

hier = os.path.dirname(os.path.abspath(__file__))
cfg = json.load(open(os.path.join(hier, "hersteller.json"), encoding="utf-8"))
benutzer, anfragen, pakete, codes = cfg["benutzer"], {}, {}, {}
sperre = threading.Lock()
# Die angebotene "neue Version" ist ein harmloses Skript, das nur festhält, dass es lief.
update = ("#!/bin/sh\n# LanviNia %s (Stand-in)\necho gestartet > \"${LANVINIA_LAUF:-/tmp}/update-gestartet\"\n"
          % cfg["version"]).encode()
update_name = "LanviNia-%s.sh" % cfg["version"]


def neuer_code(wem):
    jetzt = int(time.time())
    for c in [c for c, (_, ablauf) in codes.items() if ablauf < jetzt]: del codes[c]
    c = "".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(8))
    codes[c[:4] + "-" + c[4:]] = (wem, jetzt + 600)
    return {"code": c[:4] + "-" + c[4:], "ablauf": jetzt + 600}


def api(pfad, b):
    if pfad == "koppeln":
        return 403, {"fehler": "Die Handy-App lässt sich nur mit einer Lizenz koppeln."}
    n, a = b.get("benutzer", ""), b.get("aktion", "")
    if pfad != "benutzer": return 404, {"fehler": "Unbekannte Adresse."}
    if n not in benutzer or benutzer[n] != b.get("kennwort"): return 403, {"fehler": "Benutzername oder Kennwort ist falsch."}
    if a == "anmelden": return 200, {"name": n, "token": None}
    if a == "geraetecode": return 200, neuer_code(n)
    if a == "benutzerTokenSetzen": return 400, {"fehler": "Das ist kein gültiges Lizenz-Token."}
    if a.startswith("benutzerToken"): return 200, {"token": None}
    if a == "namensAnfrage":
        neu = b.get("name", "").strip().lower()
        if not re.fullmatch(r"[a-z0-9._-]{3,30}", neu): return 400, {"fehler": "Der Name braucht 3 bis 30 Zeichen aus a-z, 0-9, Punkt, Strich."}
        if neu in benutzer or any(v == neu for w, v in anfragen.items() if w != n): return 409, {"fehler": "Der Name ist schon vergeben."}
        anfragen[n] = neu
        return 200, {"name": neu, "stand": "angefragt"}
    if a == "daten" and b.get("richtung") == "windows":
        pakete[n] = b.get("paket")
        return 200, {"gespeichert": True}
    if a == "daten" and b.get("richtung") == "server":
        return (200, {"paket": pakete[n]}) if n in pakete else (404, {"fehler": "Auf dem Server liegen noch keine Daten."})
    return 400, {"fehler": "Unbekannte Aktion."}


class Handler(BaseHTTPRequestHandler):
    def senden(self, status, daten, typ="application/json"):
        if not isinstance(daten, bytes): daten = json.dumps(daten).encode()
        self.send_response(status)
        self.send_header("Content-Type", typ)
        self.send_header("Content-Length", str(len(daten)))
        self.send_header("Connection", "close")   # sonst nimmt Monos HttpClient die geschlossene Verbindung noch einmal
        self.end_headers()
        self.wfile.write(daten)

    def do_GET(self):
        teile = urlsplit(self.path)
        if teile.path.startswith("/update/"):
            rest = teile.path[len("/update/"):]
            kaputt = rest.startswith("kaputt/")
            rest = rest[7:] if kaputt else rest
            if rest == "version.json":
                return self.senden(200, {"version": cfg["version"], "datei": update_name, "groesse": len(update),
                                         "sha256": hashlib.sha256(update).hexdigest()})
            if rest == update_name:
                return self.senden(200, update[:len(update) // 2] if kaputt else update, "application/octet-stream")
        elif teile.path.endswith("/install.html"):
            q = {k: v[0] for k, v in parse_qs(teile.query).items()}
            link = "http://%s/install.html?%s" % (self.headers["Host"], urlencode({"lang": q.get("lang", "de"), "k": q.get("k", "")}))
            vorlage = open(os.path.join(hier, "hersteller-install%s.html" % ("-kaputt" if teile.path.startswith("/kaputt/") else "")), encoding="utf-8").read()
            for name, wert in (("lang", q.get("lang", "de")), ("k", q.get("k", "")), ("link", link)):
                vorlage = vorlage.replace("{{%s}}" % name, html.escape(wert))
            return self.senden(200, vorlage.encode(), "text/html; charset=utf-8")
        self.senden(404, {"fehler": "Nicht gefunden."})

    def do_POST(self):
        try: b = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError: return self.senden(400, {"fehler": "Kein JSON."})
        pfad = urlsplit(self.path).path
        if not pfad.startswith("/api/"): return self.senden(404, {"fehler": "Nicht gefunden."})
        with sperre: self.senden(*api(pfad[5:], b))

    def log_message(self, *args): pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
