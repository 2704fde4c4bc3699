#!/usr/bin/env python3
# Stand-in for the document server behind "origin" in CONVERT_DOC_2_PDF, which is outside this project.
# GET serves the file at that path under FOLDER; POST /api/assinaturas/{empresa}/{idCorresp} stores the
# uploaded file under FOLDER/{empresa}/{idCorresp}/ and answers with what it received.
# Usage: python3 stubs/docserver.py PORT FOLDER
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import unquote

folder = os.path.abspath(sys.argv[2])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.join(folder, unquote(self.path).lstrip("/"))
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as f:
            self.answer(f.read(), "application/octet-stream")

    def do_POST(self):
        route = re.fullmatch(r"/api/assinaturas/([^/]+)/([^/]+)", unquote(self.path))
        if not route:
            return self.send_error(404)
        body = self.rfile.read(int(self.headers["Content-Length"]))
        received = {"empresa": route[1], "idCorresp": route[2]}
        boundary = b"--" + self.headers.get_param("boundary").encode()
        for part in body.split(boundary)[1:-1]:
            head, _, data = part[2:-2].partition(b"\r\n\r\n")
            name = re.search(rb'; name="?([^";\r\n]+)', head)[1].decode()
            fileName = re.search(rb'; filename="?([^";\r\n]+)', head)
            if not fileName:
                received[name] = data.decode("utf-8")
                continue
            target = os.path.join(folder, route[1], route[2])
            os.makedirs(target, exist_ok=True)
            with open(os.path.join(target, os.path.basename(fileName[1].decode())), "wb") as f:
                f.write(data)
            received.update(fileName=fileName[1].decode(), bytes=len(data))
        self.answer(json.dumps(received).encode("utf-8"), "application/json")

    def answer(self, data, contentType):
        self.send_response(200)
        self.send_header("Content-Type", contentType)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
