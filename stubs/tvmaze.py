#!/usr/bin/env python3
"""Stands in for the TVmaze web API, which this machine cannot reach.

A small HTTP server on 127.0.0.1 (port from the first argument) that answers the two calls
Nexus Rename makes, from the shows in tvmaze.json beside this file:
  GET /search/shows?q=TEXT     shows whose name holds every word of TEXT, best first
  GET /shows/ID/episodes       the show's episodes; specials (number null) only with specials=1
"""
import json
import os
import re
import sys
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "tvmaze.json"), encoding="utf-8") as f:
    SHOWS = json.load(f)


def words(text):
    """Lower-case words without accents or punctuation: "Café Noir: Paris!" gives cafe, noir, paris."""
    text = "".join(c for c in unicodedata.normalize("NFKD", text) if not unicodedata.combining(c))
    return re.findall(r"[^\W_]+", text.lower())


def search(query):
    wanted = words(query)
    found = []
    for show in SHOWS:
        name = words(show["name"])
        if wanted and all(w in name for w in wanted):
            found.append({"score": round(len(wanted) / len(name), 3), "show": {k: v for k, v in show.items() if k != "episodes"}})
    return sorted(found, key=lambda x: -x["score"])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        match = re.fullmatch(r"/shows/(\d+)/episodes", url.path)
        if url.path == "/search/shows":
            self.send(200, search(query.get("q", [""])[0]))
        elif match and any(s["id"] == int(match.group(1)) for s in SHOWS):
            show = next(s for s in SHOWS if s["id"] == int(match.group(1)))
            specials = query.get("specials", ["0"])[0] == "1"
            self.send(200, [e for e in show["episodes"] if specials or e["number"] is not None])
        else:
            self.send(404, {"name": "Not Found", "status": 404})

    def send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write("tvmaze stand-in: " + (format % args) + "\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
