#!/usr/bin/env python3
"""Stand-in for the upload host (http://www.uploadhost.example), which cannot be had here.

Usage: upload_host.py PORT FOLDER [LATEST_VERSION]
Listens on 127.0.0.1:PORT. POST /Upload.ashx?what=file&ver=NNNN (plain, or with the full URL as an
http proxy gets it) stores the multipart part named 'file' under a new name in FOLDER and answers
{"url":"/i/NAME"}; when ver is older than LATEST_VERSION (default 0003) the answer also carries "upgrade".
"""
import json, os, sys, uuid
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

PORT, FOLDER = int(sys.argv[1]), sys.argv[2]
LATEST = int(sys.argv[3]) if len(sys.argv) > 3 else 3


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        url = urlsplit(self.path)
        if url.path != '/Upload.ashx':
            return self.answer(404, b'')
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        message = BytesParser(policy=HTTP).parsebytes(
            b'Content-Type: ' + self.headers.get('Content-Type', '').encode() + b'\r\n\r\n' + body)
        parts = [p for p in message.iter_parts() if p.get_param('name', header='content-disposition') == 'file'] \
            if message.is_multipart() else []
        if not parts:
            return self.answer(400, b'no file part')
        name = uuid.uuid4().hex + os.path.splitext(parts[0].get_filename() or '')[1]
        with open(os.path.join(FOLDER, name), 'wb') as f:
            f.write(parts[0].get_payload(decode=True))
        reply = {'url': '/i/' + name}
        version = parse_qs(url.query).get('ver', [''])[0]
        if not version.isdigit() or int(version) < LATEST:
            reply['upgrade'] = True
        self.answer(200, json.dumps(reply, separators=(',', ':')).encode())

    def answer(self, status, body):
        self.send_response(status)
        self.send_header('Content-Type', 'application/json' if status == 200 else 'text/plain')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
