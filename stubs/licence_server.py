#!/usr/bin/env python3
"""Stand-in for the licence server (NetAuth's api.php: card verify, heartbeat and unbind).

It always refuses: every request gets a refusal code and message that NetAuth.Translate turns into
its own text. It never answers OK. Point auth.ini (url=...) in the program's data folder at it.
Usage: licence_server.py [port]   (default 18891, loopback only)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            req = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            req = {}
        if req.get("action") == "unbind":
            body = {"code": 403, "msg": "卡密无效，无法解绑"}
        else:
            body = {"code": 403, "msg": "卡密无效"}
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18891
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
