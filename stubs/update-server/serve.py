#!/usr/bin/env python3
"""Stand-in for the program's update server (stdlib only, loopback only).

Serves /appcast.xml (an RSS 2.0 appcast with one item of the given version), /notes.txt (plain
text release notes naming that version) and /download (a small placeholder body). Requests are
logged to stderr.

    python3 serve.py --port 8765 --version 9.9.9 [--bind 127.0.0.1]
"""
import argparse
import ipaddress
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape, quoteattr

SPARKLE_NS = "http://www.andymatuschak.org/xml-namespaces/sparkle"


def appcast(base, version):
    description = f"QuickImage {version} is available."
    return f"""<?xml version="1.0" encoding="utf-8"?>
<rss version="2.0" xmlns:sparkle="{SPARKLE_NS}">
  <channel>
    <title>QuickImage updates</title>
    <link>{escape(base)}/appcast.xml</link>
    <description>Most recent changes with links to updates.</description>
    <language>en</language>
    <item>
      <title>{escape("Version " + version)}</title>
      <description>{escape(description)}</description>
      <sparkle:releaseNotesLink>{escape(base)}/notes.txt</sparkle:releaseNotesLink>
      <pubDate>Mon, 01 Jan 2024 00:00:00 +0000</pubDate>
      <enclosure url={quoteattr(base + "/download")} sparkle:version={quoteattr(version)} length="0" type="application/octet-stream" />
    </item>
  </channel>
</rss>
"""


def notes(version):
    return f"QuickImage {version}\n\nRelease notes for version {version}:\n- Stand-in release served for testing.\n"


def make_handler(base, version):
    pages = {
        "/appcast.xml": ("application/rss+xml; charset=utf-8", appcast(base, version)),
        "/notes.txt": ("text/plain; charset=utf-8", notes(version)),
        "/download": ("application/octet-stream", f"QuickImage {version} installer stand-in\n"),
    }

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            page = pages.get(self.path.split("?", 1)[0])
            if page is None:
                self.send_error(404)
                return
            body = page[1].encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", page[0])
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--version", default="9.9.9")
    parser.add_argument("--bind", default="127.0.0.1")
    args = parser.parse_args()
    if not ipaddress.ip_address(args.bind).is_loopback:
        parser.error("--bind must be a loopback address such as 127.0.0.1")

    server = ThreadingHTTPServer((args.bind, args.port), None)
    port = server.server_address[1]
    server.RequestHandlerClass = make_handler(f"http://{args.bind}:{port}", args.version)
    print(f"serving http://{args.bind}:{port}/appcast.xml (version {args.version})", file=sys.stderr, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
