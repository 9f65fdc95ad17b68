#!/usr/bin/env python3
"""Stand-in for GitHub's releases API on 127.0.0.1: GET /repos/OWNER/REPO/releases/latest answers
with the newest TAG (by name) under ROOT/OWNER/REPO/TAG/, its files as assets, and the asset
files themselves are served at their browser_download_url. --port 0 picks a free port; the port
in use is printed on the first line."""
import argparse
import json
import os
import shutil
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

parser = argparse.ArgumentParser(prog="github_releases")
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--root", required=True)
options = parser.parse_args()
root = os.path.abspath(options.root)


class Releases(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = [unquote(p) for p in self.path.split("?")[0].strip("/").split("/")]
        if any(p in ("", ".", "..") for p in parts):
            return self.send_error(404)
        if len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
            return self.latest(parts[1], parts[2])
        if len(parts) == 5 and parts[0] == "download":
            return self.asset(os.path.join(root, *parts[1:]))
        self.send_error(404)

    def latest(self, owner, repo):
        folder = os.path.join(root, owner, repo)
        tags = sorted(t for t in os.listdir(folder) if os.path.isdir(os.path.join(folder, t))) if os.path.isdir(folder) else []
        if not tags:
            return self.send_error(404)
        tag = tags[-1]
        base = f"http://127.0.0.1:{self.server.server_address[1]}/download/{owner}/{repo}/{tag}"
        assets = [{"name": name, "size": os.path.getsize(os.path.join(folder, tag, name)),
                   "browser_download_url": f"{base}/{name}"} for name in sorted(os.listdir(os.path.join(folder, tag)))]
        body = json.dumps({"tag_name": tag, "name": tag, "assets": assets}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def asset(self, path):
        if not os.path.isfile(path):
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(path)))
        self.end_headers()
        with open(path, "rb") as f:
            shutil.copyfileobj(f, self.wfile)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", options.port), Releases)
print(server.server_address[1], flush=True)
server.serve_forever()
