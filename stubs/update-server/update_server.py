#!/usr/bin/env python3
"""Stand-in for the maker's update and service server, which can't be had here.

GET /<name> returns the file <folder>/<name> (ValveTester.version, ValveTester.firmware,
ValveTesterSetup.exe), 404 when there is none. POST /ServiceLog appends the request body as one
line to <folder>/ServiceLog.txt and answers 200; any other POST answers 404.

    python3 update_server.py --port 8765 --dir <folder>
"""
import argparse
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--dir", required=True)
    args = parser.parse_args()
    folder = os.path.abspath(args.dir)

    class Handler(BaseHTTPRequestHandler):
        def answer(self, status, body=b""):
            self.send_response(status)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            name = self.path.lstrip("/")
            path = os.path.join(folder, name)
            # Only the files in the folder itself are served.
            if os.path.dirname(name) or not os.path.isfile(path):
                self.answer(404)
                return
            with open(path, "rb") as f:
                self.answer(200, f.read())

        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            if self.path != "/ServiceLog":
                self.answer(404)
                return
            with open(os.path.join(folder, "ServiceLog.txt"), "ab") as f:
                f.write(body + b"\n")
            self.answer(200)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Listening on port", server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
