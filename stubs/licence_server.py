#!/usr/bin/env python3
"""Stand-in for the licence server, for trying the program and for its tests: it refuses every key.
It answers POST /activate, as ActivationStateService asks it, with {"activated": false}.
Start: python3 stubs/licence_server.py [port]   (binds 127.0.0.1; port 0 picks a free one;
it prints its address, the value for CHEQUEPLUS_LICENSE_SERVER)."""
import http.server
import json
import sys


class RefuseEveryKey(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        body = json.dumps({'activated': False}).encode()
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8765), RefuseEveryKey)
print(f'http://127.0.0.1:{server.server_port}', flush=True)
server.serve_forever()
