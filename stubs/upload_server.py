#!/usr/bin/env python3
"""Stand-in for the upload server that the program posts to, which can't be had here.

Run as `python3 stubs/upload_server.py PORT` and start the program with
http_proxy=http://127.0.0.1:PORT: it then reaches this stand-in as its HTTP proxy,
so the path is read from the absolute request URI.
POST /application/upload_api_app.php stores the multipart "file" part and answers its
25-character name; GET /image/<name> serves a stored image.
"""
import email
import hashlib
import os
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

STORE = os.path.join(tempfile.gettempdir(), "upload-stand-in")


class Handler(BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        pass

    def answer(self, code, body, content_type="text/plain"):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if urlsplit(self.path).path != "/application/upload_api_app.php":
            return self.answer(404, b"Not found")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        message = email.message_from_bytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
        fields = {}
        if message.is_multipart():
            for part in message.get_payload():
                fields[part.get_param("name", header="content-disposition")] = part.get_payload(decode=True)
        data = fields.get("file")
        if not data:
            return self.answer(200, b"No file was uploaded.")
        name = hashlib.sha1(data).hexdigest()[:25]
        os.makedirs(STORE, exist_ok=True)
        with open(os.path.join(STORE, name), "wb") as f:
            f.write(data)
        print(name, len(data), fields.get("pg", b"").decode(), flush=True)
        self.answer(200, name.encode())

    def do_GET(self):
        path = urlsplit(self.path).path
        name = path[len("/image/"):]
        stored = os.path.join(STORE, name)
        if path.startswith("/image/") and name.isalnum() and os.path.isfile(stored):
            with open(stored, "rb") as f:
                return self.answer(200, f.read(), "image/png")
        self.answer(404, b"Not found")


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
