#!/usr/bin/env python3
# Stand-in for the cloud object storage bucket that the plug-in's asset library talks to
# (CloudAssetStore.cs: CloudConfig, the listing, downloads, CloudSubmissionClient's PUT uploads).
# It keeps the bucket's objects as files under --root (an object "a/b/c" is the file ROOT/a/b/c),
# seeded at start from the seed/ folder beside this file. Uploads land in the folder and show up
# in the listing. The library config (library/config.json) is written at start with this
# server's own address, so every address the plug-in uses afterwards comes from it.
# The seed holds two block assets: "Park Bench" (an OBJ mesh) and "Oak Tree" (geom_0.3dm: a block
# with a material in the host stand-in's document format, as the library uploads block assets),
# and a material asset, "Red Brick" (geom_0.terramat: the zip MaterialPackage writes, holding the
# render material in the host stand-in's XML).
#
#   python3 cloudstore.py --port N --root DIR     (N = 0: any free port)
#
# The first line printed is the port, the second the base address to give the plug-in in
# WELROLOR_CLOUD_URL.
import argparse
import datetime
import json
import os
import secrets
import shutil
import sys
import tempfile
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# The object address as the plug-in names it: /n/<namespace>/b/<bucket>/o/<object>.
BUCKET_PATH = "/n/NAMESPACE_PLACEHOLDER/b/asset-bucket/o"
LIBRARY_PREFIX = "library/assets/"
SEED = os.path.join(os.path.dirname(os.path.abspath(__file__)), "seed")


class Bucket:
    def __init__(self, root):
        self.root = os.path.abspath(root)

    def path(self, name):
        """The file of an object, or None when the name leaves the root."""
        p = os.path.abspath(os.path.join(self.root, name))
        return p if p.startswith(self.root + os.sep) else None

    def names(self):
        out = []
        for folder, _, files in os.walk(self.root):
            for f in files:
                rel = os.path.relpath(os.path.join(folder, f), self.root)
                out.append(rel.replace(os.sep, "/"))
        return sorted(out)

    def put(self, name, data, overwrite):
        """Stores an object; False when it exists and may not be overwritten."""
        p = self.path(name)
        os.makedirs(os.path.dirname(p), exist_ok=True)
        try:
            with open(p, "wb" if overwrite else "xb") as f:
                f.write(data)
        except FileExistsError:
            return False
        return True


def time_created(path):
    t = datetime.datetime.fromtimestamp(os.path.getmtime(path), datetime.timezone.utc)
    return t.strftime("%Y-%m-%dT%H:%M:%S.") + "%03dZ" % (t.microsecond // 1000)


class Handler(BaseHTTPRequestHandler):
    bucket = None
    par_path = None  # the pre-authenticated upload path: /p/<token> + BUCKET_PATH

    def log_message(self, fmt, *args):
        sys.stderr.write("cloudstore: " + (fmt % args) + "\n")

    def answer(self, code, body=b"", kind="application/octet-stream"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path in (BUCKET_PATH, BUCKET_PATH + "/"):
            return self.list_objects(urllib.parse.parse_qs(url.query))
        if not url.path.startswith(BUCKET_PATH + "/"):
            return self.answer(404)
        p = self.bucket.path(urllib.parse.unquote(url.path[len(BUCKET_PATH) + 1:]))
        if p is None or not os.path.isfile(p):
            return self.answer(404)
        with open(p, "rb") as f:
            self.answer(200, f.read())

    def list_objects(self, query):
        """Names under prefix, from start on, at most limit a page; nextStartWith names the next page."""
        prefix = query.get("prefix", [""])[0]
        start = query.get("start", [""])[0]
        limit = int(query.get("limit", ["1000"])[0])
        names = [n for n in self.bucket.names() if n.startswith(prefix) and n >= start]
        page = {"objects": [{"name": n, "timeCreated": time_created(self.bucket.path(n))}
                            for n in names[:limit]]}
        if len(names) > limit:
            page["nextStartWith"] = names[limit]
        self.answer(200, json.dumps(page).encode("utf-8"), "application/json")

    def do_PUT(self):
        url = urllib.parse.urlsplit(self.path)
        if not url.path.startswith(self.par_path + "/"):
            return self.answer(404)
        name = urllib.parse.unquote(url.path[len(self.par_path) + 1:])
        data = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.bucket.path(name) is None:
            return self.answer(400)
        # "If-None-Match: *" asks not to overwrite an object that exists.
        if not self.bucket.put(name, data, self.headers.get("If-None-Match") != "*"):
            return self.answer(412)
        self.answer(200)


def main():
    ap = argparse.ArgumentParser(description="Stand-in cloud asset store on 127.0.0.1")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--root", default=None, help="the bucket's folder (default: a new temporary one)")
    args = ap.parse_args()
    root = args.root or tempfile.mkdtemp(prefix="welrolor-cloud-")
    os.makedirs(root, exist_ok=True)
    # Seed objects that the folder does not hold yet.
    for folder, _, files in os.walk(SEED):
        for f in files:
            src = os.path.join(folder, f)
            dst = os.path.join(root, os.path.relpath(src, SEED))
            if not os.path.exists(dst):
                os.makedirs(os.path.dirname(dst), exist_ok=True)
                shutil.copy2(src, dst)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    port = server.server_address[1]
    base = "http://127.0.0.1:%d" % port
    Handler.bucket = Bucket(root)
    Handler.par_path = "/p/" + secrets.token_hex(8) + BUCKET_PATH
    config = {
        "ObjectBase": base + BUCKET_PATH + "/",
        "LibraryPrefix": LIBRARY_PREFIX,
        "SubmitParBase": base + Handler.par_path + "/",
        "SubmitPrefix": "submissions/",
    }
    os.makedirs(os.path.join(root, "library"), exist_ok=True)
    with open(os.path.join(root, "library", "config.json"), "w") as f:
        json.dump(config, f, indent=2)
    print(port)
    print(base, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
