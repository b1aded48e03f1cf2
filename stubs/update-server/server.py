#!/usr/bin/env python3
# Stand-in for the update and firmware servers that DownloadFw reaches (www.update-server.example,
# www.firmware-server.example): serves the files of a folder by the request's path, whatever the
# host. Reach it through a proxy setting: http_proxy=http://127.0.0.1:8080
# Usage: server.py [folder [port]]; by default the sample folder www beside it, on port 8080.
import functools, http.server, os, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
