"""Stand-in for the app's desktop entry point, which is not in this repository.

python -m app.desktop run <script> --server.address=A --server.port=N ... serves, on A:N,
/_stcore/health and a plain page of the app, and keeps its data under MPT_HOME.
"""
import html
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

if sys.argv[1:2] != ['run']:
    sys.exit('usage: python -m app.desktop run <script> --server.address=A --server.port=N ...')
options = dict(arg[2:].split('=', 1) for arg in sys.argv[3:] if arg.startswith('--') and '=' in arg)
data = os.environ['MPT_HOME']
os.makedirs(data, exist_ok=True)
page = f'''<!DOCTYPE html>
<html><head><title>PririTro</title></head><body>
<h1>PririTro workspace</h1>
<p>Projects are kept in {html.escape(data)}</p>
<p><a href="https://example.org/help">Help</a> <a href="https://example.org/news" target="_blank">News</a></p>
</body></html>
'''.encode()


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_GET(self):
        body, kind = {'/_stcore/health': (b'ok', 'text/plain'), '/': (page, 'text/html')}.get(self.path, (None, None))
        self.send_response(200 if body else 404)
        self.send_header('Content-Type', (kind or 'text/plain') + '; charset=utf-8')
        self.send_header('Content-Length', str(len(body or b'')))
        self.end_headers()
        self.wfile.write(body or b'')


ThreadingHTTPServer((options['server.address'], int(options['server.port'])), Handler).serve_forever()
