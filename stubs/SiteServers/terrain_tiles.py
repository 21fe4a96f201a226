#!/usr/bin/env python3
# Stand-in for the terrain-RGB elevation tile server (Mapbox's raw DEM tiles) that the site
# import (TerrainConfig.TileUrl) calls and which cannot be reached from here. It answers on
# 127.0.0.1 with 256x256 PNG tiles encoded for the requested z/x/y from the small elevation grids
# in elevation/*.csv beside this script (first line south,west,north,east; then rows of heights in
# metres from north to south, west to east).
#
#   python3 terrain_tiles.py [--port N] [--grids DIR]   (port 0 = a free port; the port is printed first)
#
#   GET /v4/mapbox.mapbox-terrain-dem-v1/{z}/{x}/{y}.pngraw   (the access_token is not looked at)
#
# Encoding: value = (height + 10000) * 10, as R*65536 + G*256 + B (height = -10000 + value * 0.1).
# A pixel takes the height at its centre, bilinear in the grid; beyond a grid's edge its edge
# height; far from every grid (more than 0.05 degrees) sea level.
import argparse
import glob
import math
import os
import re
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TILE = re.compile(r"^/v4/mapbox\.mapbox-terrain-dem-v1/(\d+)/(\d+)/(\d+)\.pngraw$")


class Grid:
    def __init__(self, path):
        with open(path) as f:
            lines = [l.strip() for l in f if l.strip()]
        self.s, self.w, self.n, self.e = (float(v) for v in lines[0].split(","))
        self.h = [[float(v) for v in l.split(",")] for l in lines[1:]]
        self.rows, self.cols = len(self.h), len(self.h[0])

    def distance(self, lat, lon):
        return max(self.s - lat, lat - self.n, self.w - lon, lon - self.e, 0.0)

    def height(self, lat, lon):
        fy = min(max((self.n - lat) / (self.n - self.s) * (self.rows - 1), 0.0), self.rows - 1)
        fx = min(max((lon - self.w) / (self.e - self.w) * (self.cols - 1), 0.0), self.cols - 1)
        y0, x0 = min(int(fy), self.rows - 2), min(int(fx), self.cols - 2)
        ty, tx = fy - y0, fx - x0
        top = self.h[y0][x0] + (self.h[y0][x0 + 1] - self.h[y0][x0]) * tx
        bot = self.h[y0 + 1][x0] + (self.h[y0 + 1][x0 + 1] - self.h[y0 + 1][x0]) * tx
        return top + (bot - top) * ty


def height_at(grids, lat, lon):
    near = [g for g in grids if g.distance(lat, lon) <= 0.05]
    if not near:
        return 0.0
    return min(near, key=lambda g: g.distance(lat, lon)).height(lat, lon)


def tile_png(grids, z, x, y):
    n = 2 ** z
    rows = []
    for py in range(256):
        lat = math.degrees(math.atan(math.sinh(math.pi * (1 - 2 * (y + (py + 0.5) / 256) / n))))
        row = bytearray([0])                                        # filter: none
        for px in range(256):
            lon = (x + (px + 0.5) / 256) / n * 360.0 - 180.0
            v = int(round((height_at(grids, lat, lon) + 10000.0) * 10.0))
            row += bytes(((v >> 16) & 255, (v >> 8) & 255, v & 255))
        rows.append(bytes(row))

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)

    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 256, 256, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(b"".join(rows), 6)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    grids = []

    def do_GET(self):
        m = TILE.match(self.path.split("?")[0])
        if not m or not (0 <= int(m.group(2)) < 2 ** int(m.group(1)) and 0 <= int(m.group(3)) < 2 ** int(m.group(1))):
            body, code, kind = b"not found", 404, "text/plain"
        else:
            body, code, kind = tile_png(self.grids, *(int(g) for g in m.groups())), 200, "image/png"
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("terrain tile stand-in: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--grids", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "elevation"))
    args = ap.parse_args()
    Handler.grids = [Grid(p) for p in sorted(glob.glob(os.path.join(args.grids, "*.csv")))]
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
