#!/usr/bin/env python3
# STAND-IN for the update server https://updates.example (setup.sh makes its certificate and maps the
# name to 127.0.0.1). Usage: server.py FOLDER VERSION, as root (port 443).
# POST /update/Update.aspx answers "LatestVersion=VERSION"; GET /update/update.zip sends FOLDER/update.zip.
# The Version and KeyCode headers of each request are recorded in FOLDER/requests.log.
import http.server, os, ssl, sys

folder, version = sys.argv[1], sys.argv[2]


class Handler(http.server.BaseHTTPRequestHandler):
    def record(self):
        with open(os.path.join(folder, "requests.log"), "a") as log:
            log.write(f"{self.command} {self.path} Version={self.headers.get('Version')} KeyCode={self.headers.get('KeyCode')}\n")

    def answer(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        self.record()
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path == "/update/Update.aspx":
            self.answer(f"LatestVersion={version}".encode(), "text/plain")
        else:
            self.send_error(404)

    def do_GET(self):
        self.record()
        if self.path == "/update/update.zip":
            with open(os.path.join(folder, "update.zip"), "rb") as zip_file:
                self.answer(zip_file.read(), "application/zip")
        else:
            self.send_error(404)


os.makedirs(folder, exist_ok=True)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("/etc/update-server/updates.example.crt", "/etc/update-server/updates.example.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
