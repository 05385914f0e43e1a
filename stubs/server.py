#!/usr/bin/env python3
# Stand-in for the update and report servers, for runs on this machine (Python 3, standard library only).
#   python3 stubs/server.py PORT VERSION DIR
# Binds 127.0.0.1:PORT. Any GET (e.g. /version.json) answers {"version": VERSION}.
# A POST of multipart/form-data with a "body" field is a report: its fields are saved as NAME.txt and
# its files under their own names in a new folder under DIR, and it answers 200. Anything else: 400.
import json
import os
import sys
import time
from email import policy
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, VERSION, DIR = int(sys.argv[1]), sys.argv[2], sys.argv[3]
count = 0


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, text, kind="text/plain; charset=utf-8"):
        data = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer(200, json.dumps({"version": VERSION}), "application/json")

    def do_POST(self):
        global count
        kind = self.headers.get("Content-Type", "")
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not kind.startswith("multipart/form-data"):
            return self.answer(400, "not multipart/form-data")
        # The email parser reads the body as a MIME message once it has its Content-Type header.
        msg = BytesParser(policy=policy.default).parsebytes(
            b"Content-Type: " + kind.encode("latin-1") + b"\r\n\r\n" + data)
        fields, files = {}, []
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            filename = part.get_filename()
            payload = part.get_payload(decode=True) or b""
            if filename:
                files.append((os.path.basename(filename), payload))
            elif name:
                fields[name] = payload
        if "body" not in fields:
            return self.answer(400, "no body field")
        count += 1
        folder = os.path.join(DIR, time.strftime("%Y%m%d-%H%M%S") + "-%d" % count)
        os.makedirs(folder)
        for name, value in fields.items():
            with open(os.path.join(folder, os.path.basename(name) + ".txt"), "wb") as f:
                f.write(value)
        for name, value in files:
            with open(os.path.join(folder, name), "wb") as f:
                f.write(value)
        print("report saved in", folder, flush=True)
        self.answer(200, "ok")


os.makedirs(DIR, exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
