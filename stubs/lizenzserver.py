#!/usr/bin/env python3
# Stand-in für den Lizenzserver des Herstellers (nur 127.0.0.1): er lehnt jeden Token ab, mit Grund.
# Einen gültigen Token gibt es hier nicht; die Probezeit bleibt die einzige Erlaubnis.
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

class Lizenz(BaseHTTPRequestHandler):
    def do_POST(self):
        daten = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        token = str(daten.get("token", ""))
        antwort = json.dumps({"gueltig": False, "grund": f"Der Token „{token[:8]}…“ ist beim Lizenzserver nicht bekannt."}).encode()
        self.send_response(200)
        self.send_header("Connection", "close")   # sonst nimmt Monos HttpClient die geschlossene Verbindung noch einmal
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(antwort)))
        self.end_headers()
        self.wfile.write(antwort)

    def log_message(self, *a): pass

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Lizenz).serve_forever()
