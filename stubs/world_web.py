#!/usr/bin/env python3
"""Stand-in for the internet's web servers, run in the "world" network namespace by stubs/world.

Serves what NetDoctor's web checks and loaded-latency test ask for, over HTTP (port 80) and HTTPS
(port 443, with the test CA's certificate that stubs/world makes): /connecttest.txt answers
"Microsoft Connect Test", /generate_204 answers 204, /__down?bytes=N sends N bytes and /__up reads
what is posted. Anything else is 404. Usage: world_web.py CERT KEY
"""
import http.server, socket, socketserver, ssl, sys, threading, urllib.parse

CHUNK = b"\0" * 65536


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, body=b"", length=None):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body) if length is None else length))
        self.end_headers()
        if body:
            self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/connecttest.txt":
            self.reply(200, b"Microsoft Connect Test")
        elif url.path == "/generate_204":
            self.reply(204)
        elif url.path == "/__down":
            size = int(urllib.parse.parse_qs(url.query).get("bytes", ["0"])[0])
            self.reply(200, length=size)
            try:
                while size > 0:
                    part = CHUNK[:min(size, len(CHUNK))]
                    self.wfile.write(part)
                    size -= len(part)
            except (BrokenPipeError, ConnectionResetError):
                pass
        else:
            self.reply(404)

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/__up":
            return self.reply(404)
        size = int(self.headers.get("Content-Length") or 0)
        chunked = self.headers.get("Transfer-Encoding", "").lower() == "chunked"
        try:
            if chunked:
                while True:
                    part = int(self.rfile.readline().strip() or b"0", 16)
                    if part == 0:
                        self.rfile.readline()
                        break
                    self.rfile.read(part + 2)
            else:
                while size > 0:
                    size -= len(self.rfile.read(min(size, 65536)) or b"x" * size)
        except (ConnectionResetError, ValueError):
            return
        self.reply(200, b"ok")


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    """One dual-stack socket per port: IPv6 "::" also takes IPv4 connections on Linux."""
    address_family = socket.AF_INET6
    daemon_threads = True
    allow_reuse_address = True


def serve(port, context=None):
    server = Server(("::", port), Handler)
    if context:
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    serve(80)
    serve(443, context)
    threading.Event().wait()
