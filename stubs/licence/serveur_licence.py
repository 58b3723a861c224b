#!/usr/bin/env python3
# Remplace le serveur de licence de l'éditeur (Globales.gsURLService, https://webservice.example) :
# les opérations /licences/depot, /activation, /verification et /liberation de 002_Commun/src/Commun/Licence.cs.
# Il refuse toute demande, dans la forme que lit 002_Commun/src/Commun/WS.cs : HTTP 200, {"succes": false, "message": ...}.
# Aucune licence n'est jamais accordée. Usage : python3 serveur_licence.py [port]  (8090 par défaut, sur 127.0.0.1).
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUS = json.dumps({"succes": False, "message": "Licence refusée par le serveur de licence."}).encode("utf-8")

class Refus(BaseHTTPRequestHandler):
    def repond(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUS)))
        self.end_headers()
        self.wfile.write(REFUS)
    do_GET = do_POST = do_PUT = do_DELETE = repond
    def log_message(self, *args): pass

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8090), Refus).serve_forever()
