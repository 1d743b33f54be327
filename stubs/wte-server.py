# Stand-in for the WTE server (WteServerUrl.Vng): serves employees' schedules from a JSON file over plain HTTP.
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

PORT, FILE = int(sys.argv[1]), sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_HEAD(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.end_headers()

    def do_GET(self):
        q = {k: v[-1] for k, v in parse_qs(urlsplit(self.path).query).items()}
        nrs = set(q["compasNr"].split(",")) if "compasNr" in q else None
        van, tot = q.get("datumVan", ""), q.get("datumTot", "9999-12-31")
        with open(FILE, encoding="utf-8") as f:
            items = json.load(f).get("items", [])
        result = [dict(p, schedules=[s for s in p.get("schedules") or [] if van <= s["datum"][:10] <= tot])
                  for p in items if nrs is None or str(p.get("compasNr")) in nrs]
        body = json.dumps({"items": result}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
