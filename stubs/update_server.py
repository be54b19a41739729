#!/usr/bin/env python3
"""Stand-in for the release feed's server, which can't be reached from here.

It answers every GET on 127.0.0.1 with the feed's small JSON document, built from the command line:
the port, the latest version and its download address. Point the app at it with PINGQI_UPDATE_URL:

    python3 stubs/update_server.py 8765 1.2.0 https://example.invalid/PingQi-1.2.0.zip
    PINGQI_UPDATE_URL=http://127.0.0.1:8765/update.json dotnet run --project src
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    if len(sys.argv) != 4:
        sys.exit("usage: update_server.py PORT VERSION DOWNLOAD_URL")
    port, version, url = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    body = json.dumps({"version": version, "url": url}).encode()

    class Feed(BaseHTTPRequestHandler):
        def do_GET(self):
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    ThreadingHTTPServer(("127.0.0.1", port), Feed).serve_forever()


if __name__ == "__main__":
    main()
