#!/usr/bin/env python3
"""Stand-in for the organization's signing API (the PHP api.php that TormeRio registers
signatures with), which can't be had here. Python 3 standard library only.

    python3 stubs/signing_api.py PORT TOKEN [TOKEN ...]

Binds to 127.0.0.1:PORT and accepts only the org tokens it was started with.
POST ...?action=register_local_signature with the program's JSON body keeps the record under a
new verification code and answers ok, verify_code, verify_url and signed_at (UTC).
GET of a verify_url answers the kept record as JSON.
"""
import datetime
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

TOKENS = set()
RECORDS = {}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    # Refusals go out as 200 with ok false: the program reads the error text only from a 200.
    def answer(self, status, obj):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        url = urlsplit(self.path)
        action = parse_qs(url.query).get("action", [""])[0]
        length = int(self.headers.get("Content-Length") or 0)
        try:
            req = json.loads(self.rfile.read(length).decode("utf-8") or "{}")
        except ValueError:
            return self.answer(200, {"ok": False, "error": "JSON inválido"})
        if action != "register_local_signature":
            return self.answer(200, {"ok": False, "error": "Ação desconhecida: " + action})
        if req.get("org_token") not in TOKENS:
            return self.answer(200, {"ok": False, "error": "Token da organização inválido"})
        if not req.get("doc_sha256"):
            return self.answer(200, {"ok": False, "error": "doc_sha256 ausente"})
        code = secrets.token_hex(5).upper()
        while code in RECORDS:
            code = secrets.token_hex(5).upper()
        host, port = self.server.server_address[:2]
        record = dict(req)
        del record["org_token"]
        record["verify_code"] = code
        record["verify_url"] = "http://%s:%d/verify/%s" % (host, port, code)
        record["signed_at"] = datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S")
        RECORDS[code] = record
        self.answer(200, {"ok": True, "verify_code": code, "verify_url": record["verify_url"],
                          "signed_at": record["signed_at"]})

    def do_GET(self):
        code = urlsplit(self.path).path.rstrip("/").rsplit("/", 1)[-1]
        if code in RECORDS:
            return self.answer(200, dict(RECORDS[code], ok=True))
        self.answer(404, {"ok": False, "error": "Código não encontrado"})


if __name__ == "__main__":
    if len(sys.argv) < 3:
        sys.exit("usage: signing_api.py PORT TOKEN [TOKEN ...]")
    TOKENS.update(sys.argv[2:])
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
