#!/usr/bin/env python3
# Stand-in for the central reporting web service (IMKeyDelivery), which can't be had here.
# Usage: IMKeyDelivery.py PORT FILE. Listens on localhost:PORT/IMKeyDelivery for the POSTed form
# fields, appends each delivery to FILE as one line (the fields, URL-encoded) and answers true;
# it answers false when a field is missing.
import sys
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import parse_qs, urlencode

FIELDS = ("NatCode", "ClinSysID", "InstallerVersion", "Message", "Result")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/IMKeyDelivery":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        form = parse_qs(body, keep_blank_values=True)
        delivered = all(field in form for field in FIELDS)
        if delivered:
            with open(sys.argv[2], "a", encoding="utf-8") as deliveries:
                deliveries.write(urlencode([(field, form[field][0]) for field in FIELDS]) + "\n")
        answer = b"true" if delivered else b"false"
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


HTTPServer(("localhost", int(sys.argv[1])), Handler).serve_forever()
