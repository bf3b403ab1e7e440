#!/usr/bin/env python3
"""Stand-in for the update feed's server, which can't be had here: serves the files
under FOLDER on 127.0.0.1:PORT whatever host a request names, so that
http_proxy=http://127.0.0.1:PORT sends the updater's requests to it.
Usage: python3 stubs/update-server.py FOLDER PORT"""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        # A proxied request names the whole URL: keep its path alone.
        return super().translate_path(urllib.parse.urlsplit(path).path)


folder, port = sys.argv[1], int(sys.argv[2])
handler = functools.partial(Handler, directory=folder)
http.server.ThreadingHTTPServer(('127.0.0.1', port), handler).serve_forever()
