#!/usr/bin/python3
"""Stand-in for BeldaVo's report servers, on 127.0.0.1 only.

HTTP: GET /helpandsupport/... is answered 200 and recorded in DATA/requests.log (the path with
its query, then the request headers, on one line); POST /BeldaVo/?type=T&folder=F saves the
multipart file part as DATA/T/F/<filename>. FTP (pyftpdlib): one user, home DATA, writable;
TLS (explicit, with the certificate CERT and its key KEY) is required for login and transfers.

Usage: /usr/bin/python3 report_server.py HTTP_PORT FTP_PORT DATA USER PASSWORD CERT KEY
"""
import email.parser
import email.policy
import os
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

http_port, ftp_port, data, user, password, cert, key = sys.argv[1:8]
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, text):
        body = text.encode()
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if not self.path.startswith("/helpandsupport/"):
            return self.answer(404, "not found")
        headers = " ".join("%s: %s" % (k, v) for k, v in self.headers.items())
        with lock, open(os.path.join(data, "requests.log"), "a") as log:
            log.write("%s %s\n" % (self.path, headers))
        self.answer(200, "ok")

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path.rstrip("/") != "/BeldaVo":
            return self.answer(404, "not found")
        query = urllib.parse.parse_qs(url.query)
        body = self.rfile.read(int(self.headers["Content-Length"]))
        message = email.parser.BytesParser(policy=email.policy.default).parsebytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
        for part in message.iter_parts():
            name = part.get_filename()
            if name:
                folder = os.path.join(data, query["type"][0], query["folder"][0])
                os.makedirs(folder, exist_ok=True)
                with open(os.path.join(folder, os.path.basename(name)), "wb") as f:
                    f.write(part.get_payload(decode=True))
                return self.answer(200, "file saved successfully!")
        self.answer(400, "no file")

    def log_message(self, *args):
        pass


for root in ("IIS", "Vertica"):
    os.makedirs(os.path.join(data, root), exist_ok=True)
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, data, perm="elradfmwMT")
TLS_FTPHandler.authorizer = authorizer
TLS_FTPHandler.certfile, TLS_FTPHandler.keyfile = cert, key
TLS_FTPHandler.tls_control_required = TLS_FTPHandler.tls_data_required = True
ftp = FTPServer(("127.0.0.1", int(ftp_port)), TLS_FTPHandler)
threading.Thread(target=ftp.serve_forever, daemon=True).start()
ThreadingHTTPServer(("127.0.0.1", int(http_port)), Handler).serve_forever()
