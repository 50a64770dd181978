#!/usr/bin/env python3
"""Stand-in for the BlenDock licence service (LicenseService in BlendDock.Infrastructure).

The real service can't be had, so this answers the same calls on 127.0.0.1 and refuses every one:
no key is ever valid here. POST licenses/activate {licenseKey, instanceName} and
licenses/validate or licenses/deactivate {licenseKey, instanceId} get 403 {"error": "invalid_key"};
a body without those fields gets 400 {"error": "bad_request"}; other paths get 404.

Usage: python3 license_server.py [port]   (port 0, the default, picks a free one)
It prints the service root on its first line; point BLENDOCK_LICENSE_SERVICE at it.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FIELDS = {
    "/licenses/activate": ("licenseKey", "instanceName"),
    "/licenses/validate": ("licenseKey", "instanceId"),
    "/licenses/deactivate": ("licenseKey", "instanceId"),
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        fields = FIELDS.get(self.path)
        if fields is None:
            return self.reply(404, "not_found")
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
        except ValueError:
            body = None
        if not isinstance(body, dict) or not all(isinstance(body.get(f), str) and body[f] for f in fields):
            return self.reply(400, "bad_request")
        self.reply(403, "invalid_key")

    def reply(self, status, error):
        data = json.dumps({"error": error}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(f"http://127.0.0.1:{server.server_address[1]}/", flush=True)
    server.serve_forever()
