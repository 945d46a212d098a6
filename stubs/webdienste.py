#!/usr/bin/env python3
# Stand-in für die Webdienste, die es hier nicht gibt: DeepL (v2/translate), den freien Google-Übersetzer
# (translate_a/single), KLIPY (api/v1/<key>/gifs/search und die GIF-Dateien), Google Web Risk (v1/uris:search),
# die Domainlisten von CERT Polska und Phishing.Database und die zentrale Web-Risk-Prüfung des Herstellers,
# die wie der Lizenzserver jeden Token ablehnt. Schlüssel, Wörter, Listen und Bedrohungen stehen in stubs/webdienste.json.
import json, sys, zlib, struct, urllib.parse
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

port, daten = int(sys.argv[1]), json.load(open(sys.argv[2], encoding="utf-8"))
gueltig = lambda art, k: k in daten["schluessel"][art]

def uebersetzen(text, ziel):
    """Wort für Wort nach der Tabelle; die Quellsprache ist die mit den meisten bekannten Wörtern."""
    ziel, woerter = ziel[:2].lower(), text.split(" ")
    sprachen = {s for z in daten["woerter"] for s in z}
    quelle = max(sorted(sprachen), key=lambda s: sum(any(z[s] == w.lower().strip(".,!?") for z in daten["woerter"]) for w in woerter))
    def wort(w):
        kern = w.strip(".,!?")
        for z in daten["woerter"]:
            if z[quelle] == kern.lower() and ziel in z:
                neu = z[ziel].capitalize() if kern[:1].isupper() else z[ziel]
                return w.replace(kern, neu)
        return w
    return " ".join(map(wort, woerter)), quelle

def gif(name):
    """Ein 1x1-GIF, dessen Farbe aus dem Namen folgt."""
    r, g, b = zlib.crc32(name.encode()).to_bytes(4, "big")[:3]
    return (b"GIF89a\x01\x00\x01\x00\x80\x00\x00" + bytes([r, g, b, 0, 0, 0]) +
            b"\x2c\x00\x00\x00\x00\x01\x00\x01\x00\x00\x02\x02\x44\x01\x00\x3b")

def bedrohungen(uri, typen):
    host = (urllib.parse.urlsplit(uri).hostname or "").lower()
    while "." in host:
        if host in daten["bedrohungen"]:
            gefunden = [t for t in daten["bedrohungen"][host] if t in typen]
            return {"threat": {"threatTypes": gefunden, "expireTime": "2099-01-01T00:00:00Z"}} if gefunden else {}
        host = host.split(".", 1)[1]
    return {}

class Handler(BaseHTTPRequestHandler):
    def senden(self, code, inhalt, art="application/json"):
        roh = inhalt if isinstance(inhalt, bytes) else json.dumps(inhalt).encode()
        self.send_response(code); self.send_header("Content-Type", art); self.send_header("Content-Length", str(len(roh))); self.send_header("Connection", "close")
        self.end_headers(); self.wfile.write(roh)

    def do_GET(self): self.bearbeiten({})
    def do_POST(self):
        roh = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        self.bearbeiten(json.loads(roh) if "json" in (self.headers.get("Content-Type") or "") else urllib.parse.parse_qs(roh))

    def bearbeiten(self, koerper):
        teile = urllib.parse.urlsplit(self.path)
        q = {**urllib.parse.parse_qs(teile.query), **koerper}
        eins = lambda n, v="": (q.get(n) or [v])[0] if isinstance(q.get(n, []), list) else q[n]
        weg = teile.path
        if weg == "/v2/translate":
            if not gueltig("deepl", (self.headers.get("Authorization") or "").replace("DeepL-Auth-Key ", "", 1)):
                return self.senden(403, {"message": "Wrong endpoint or invalid key"})
            aus = [uebersetzen(t, koerper["target_lang"]) for t in koerper["text"]]
            return self.senden(200, {"translations": [{"detected_source_language": s.upper(), "text": t} for t, s in aus]})
        if weg == "/translate_a/single":
            t, s = uebersetzen(eins("q"), eins("tl"))
            return self.senden(200, [[[t, eins("q"), None, None, 10]], None, s])
        if weg.startswith("/api/v1/") and weg.endswith("/gifs/search"):
            if not gueltig("klipy", urllib.parse.unquote(weg.split("/")[3])):
                return self.senden(403, {"result": False, "message": "Invalid app key"})
            seite, anzahl, basis = int(eins("page", "1")), min(int(eins("per_page", "24")), 4), f"http://127.0.0.1:{port}/gif/"
            slugs = [f"{urllib.parse.quote(eins('q').replace(' ', '-'))}-{seite}-{i}" for i in range(anzahl)]
            return self.senden(200, {"result": True, "data": {"current_page": seite, "per_page": anzahl, "has_next": seite < 3, "data": [
                {"id": zlib.crc32(s.encode()), "slug": s, "title": eins("q") + f" {i}", "type": "gif",
                 "file": {g: {"gif": {"url": basis + s + f"-{g}.gif", "width": 1, "height": 1}} for g in ("hd", "md", "sm", "xs")}}
                for i, s in enumerate(slugs)]}})
        if weg.startswith("/gif/"):
            return self.senden(200, gif(weg), "image/gif")
        if weg in ("/cert/domains.txt", "/phishing/domains.txt"):
            return self.senden(200, ("# Liste\n" + "\n".join(daten[weg.split("/")[1]]) + "\n").encode(), "text/plain")
        if weg == "/v1/uris:search":
            if not gueltig("webrisk", eins("key")):
                return self.senden(403, {"error": {"code": 403, "message": "API key not valid.", "status": "PERMISSION_DENIED"}})
            return self.senden(200, bedrohungen(eins("uri"), q.get("threatTypes", [])))
        if weg == "/api/webrisk":   # zentrale Prüfung: einen gültigen Lizenz-Token gibt es hier nicht
            return self.senden(403, {"fehler": "Token ungültig"})
        self.senden(404, {"error": "not found"})

    def log_message(self, *a): pass

ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
