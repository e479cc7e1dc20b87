#!/usr/bin/env python3
"""Stand-in for Microsoft's Visual Studio release channel and download server, for local runs and tests.

Usage: python3 stubs/vs_channel_server.py FOLDER PORT  (listens on 127.0.0.1)
Each folder in FOLDER is a package named by its id, and each file in that folder is one of its payloads.
GET /channel answers the channel, GET /vsman the package manifest, and other paths serve the files.
Addresses in the answers are built from the request's Host header, so no address is fixed."""
import functools
import http.server
import json
import os
import sys

folder, port = sys.argv[1], int(sys.argv[2])


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        base = "http://" + self.headers["Host"]
        if self.path == "/channel":
            body = {"channelItems": [{"type": "Manifest",
                                      "payloads": [{"fileName": "VisualStudio.vsman", "url": base + "/vsman"}]}]}
        elif self.path == "/vsman":
            packages = sorted(p for p in os.listdir(folder) if os.path.isdir(os.path.join(folder, p)))
            body = {"packages": [{"id": p, "payloads": [{"fileName": f, "url": f"{base}/{p}/{f}"}
                                                        for f in sorted(os.listdir(os.path.join(folder, p)))]}
                                 for p in packages]}
        else:
            return super().do_GET()
        data = json.dumps(body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
