#!/usr/bin/env python3
# Stand-in for the Overpass API and the OpenStreetMap API (api/0.6/map), which the site import
# (Welrolor_ImportSite) calls and which cannot be reached from here. It answers on 127.0.0.1 with
# OSM XML cut from a small data file (site.osm beside this script), filtered by the requested box.
#
#   python3 osm_server.py [--port N] [--data FILE]     (port 0 = a free port; the port is printed first)
#
#   POST /api/interpreter   form field data = Overpass QL: [settings]; ( way["k"](s,w,n,e); way["k"="v"](...);
#                           relation[...](...); ); (._;>;); out body;
#   GET  /api/0.6/map?bbox=minlon,minlat,maxlon,maxlat
import argparse
import os
import re
import sys
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HEAD = '<?xml version="1.0" encoding="UTF-8"?>\n<osm version="0.6" generator="Welrolor OSM stand-in">\n'


class Data:
    def __init__(self, path):
        root = ET.parse(path).getroot()
        self.nodes, self.ways, self.rels = {}, {}, {}
        for e in root:
            i = int(e.get("id", "0"))
            if e.tag == "node":
                self.nodes[i] = e
            elif e.tag == "way":
                self.ways[i] = e
            elif e.tag == "relation":
                self.rels[i] = e

    @staticmethod
    def tags(e):
        return {t.get("k"): t.get("v") for t in e.findall("tag")}

    def way_nodes(self, i):
        return [int(n.get("ref")) for n in self.ways[i].findall("nd")]

    def members(self, i):
        return [(m.get("type"), int(m.get("ref"))) for m in self.rels[i].findall("member")]

    def node_in(self, i, box):
        s, w, n, e = box
        nd = self.nodes.get(i)
        return nd is not None and s <= float(nd.get("lat")) <= n and w <= float(nd.get("lon")) <= e

    def way_in(self, i, box):
        # A way is in the box when one of its nodes is, or one of its segments crosses it.
        pts = [(float(self.nodes[r].get("lon")), float(self.nodes[r].get("lat")))
               for r in self.way_nodes(i) if r in self.nodes]
        if any(self.node_in(r, box) for r in self.way_nodes(i)):
            return True
        return any(segment_crosses(a, b, box) for a, b in zip(pts, pts[1:]))

    def rel_in(self, i, box):
        return any((t == "node" and self.node_in(r, box)) or (t == "way" and r in self.ways and self.way_in(r, box))
                   for t, r in self.members(i))

    def element(self, kind, i):
        return {"node": self.nodes, "way": self.ways, "relation": self.rels}[kind].get(i)


def segment_crosses(a, b, box):
    # Liang-Barsky clip of segment a-b (lon, lat) against the box.
    s, w, n, e = box
    (x0, y0), (x1, y1) = a, b
    dx, dy = x1 - x0, y1 - y0
    t0, t1 = 0.0, 1.0
    for p, q in ((-dx, x0 - w), (dx, e - x0), (-dy, y0 - s), (dy, n - y0)):
        if p == 0:
            if q < 0:
                return False
        else:
            t = q / p
            if p < 0:
                t0 = max(t0, t)
            else:
                t1 = min(t1, t)
    return t0 <= t1


def recurse_down(data, items):
    out = set()
    for kind, i in items:
        if kind == "way" and i in data.ways:
            out |= {("node", r) for r in data.way_nodes(i) if r in data.nodes}
        elif kind == "relation" and i in data.rels:
            for t, r in data.members(i):
                if data.element(t, r) is None:
                    continue
                out.add((t, r))
                if t == "way":
                    out |= {("node", n) for n in data.way_nodes(r) if n in data.nodes}
    return out


def query(data, kind, filters, box):
    table = {"node": data.nodes, "way": data.ways, "relation": data.rels}[kind]
    inside = {"node": data.node_in, "way": data.way_in, "relation": data.rel_in}[kind]
    found = set()
    for i, e in table.items():
        tags = Data.tags(e)
        if all(k in tags and (v is None or tags[k] == v) for k, v in filters) and (box is None or inside(i, box)):
            found.add((kind, i))
    return found


STMT = re.compile(r'\s*(node|way|relation)((?:\["[^"]*"(?:="[^"]*")?\])*)(?:\(([^)]*)\))?\s*$')
FILTER = re.compile(r'\["([^"]*)"(?:="([^"]*)")?\]')


def split_top(text):
    # Splits statements on ';' outside parentheses.
    parts, depth, cur = [], 0, ""
    for ch in text:
        if ch == "(":
            depth += 1
        elif ch == ")":
            depth -= 1
        if ch == ";" and depth == 0:
            parts.append(cur.strip())
            cur = ""
        else:
            cur += ch
    if cur.strip():
        parts.append(cur.strip())
    return parts


def run(data, stmts, current, output):
    # Runs statements in order; each one's result becomes the default set '_'. A block in
    # parentheses is a union: its result is the union of its statements' results.
    union = set()
    for st in stmts:
        if st.startswith("[") and not st.startswith("[\""):
            continue                                   # settings such as [out:xml][timeout:30]
        if st.startswith("(") and st.endswith(")"):
            current = run(data, split_top(st[1:-1]), current, output)[0]
        elif st == "._":
            current = set(current)
        elif st == ">":
            current = recurse_down(data, current)
        elif st.startswith("out"):
            output.append(set(current))
            continue
        else:
            m = STMT.match(st)
            if not m:
                raise ValueError("unsupported statement: " + st)
            box = tuple(float(v) for v in m.group(3).split(",")) if m.group(3) else None
            current = query(data, m.group(1), [(k, v or None) for k, v in FILTER.findall(m.group(2))], box)
        union |= current
    return union, current


def overpass(data, ql):
    output = []
    run(data, split_top(ql), set(), output)
    body = '<note>The data included in this document is from www.openstreetmap.org. The data is made available under ODbL.</note>\n' \
           '<meta osm_base="2026-01-01T00:00:00Z"/>\n'
    return HEAD + body + xml_of(data, set().union(*output)) + "</osm>\n"


def osm_map(data, minlon, minlat, maxlon, maxlat):
    box = (minlat, minlon, maxlat, maxlon)
    nodes = {i for i in data.nodes if data.node_in(i, box)}
    ways = {i for i in data.ways if any(r in nodes for r in data.way_nodes(i))}
    all_nodes = nodes | {r for i in ways for r in data.way_nodes(i) if r in data.nodes}
    rels = {i for i in data.rels
            if any((t == "node" and r in nodes) or (t == "way" and r in ways) for t, r in data.members(i))}
    items = {("node", i) for i in all_nodes} | {("way", i) for i in ways} | {("relation", i) for i in rels}
    bounds = f' <bounds minlat="{minlat:.7f}" minlon="{minlon:.7f}" maxlat="{maxlat:.7f}" maxlon="{maxlon:.7f}"/>\n'
    return HEAD + bounds + xml_of(data, items) + "</osm>\n"


def xml_of(data, items):
    text = ""
    for kind in ("node", "way", "relation"):
        for i in sorted(i for k, i in items if k == kind):
            e = data.element(kind, i)
            e.tail = None
            text += " " + ET.tostring(e, encoding="unicode").strip() + "\n"
    return text


class Handler(BaseHTTPRequestHandler):
    data = None

    def answer(self, code, text, kind="application/osm3s+xml"):
        body = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if urllib.parse.urlparse(self.path).path != "/api/interpreter":
            return self.answer(404, "not found", "text/plain")
        raw = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8")
        ql = urllib.parse.parse_qs(raw).get("data", [""])[0]
        try:
            self.answer(200, overpass(self.data, ql))
        except ValueError as ex:
            self.answer(400, str(ex), "text/plain")

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path != "/api/0.6/map":
            return self.answer(404, "not found", "text/plain")
        bbox = urllib.parse.parse_qs(url.query).get("bbox", [""])[0].split(",")
        if len(bbox) != 4:
            return self.answer(400, "bbox=minlon,minlat,maxlon,maxlat", "text/plain")
        self.answer(200, osm_map(self.data, *(float(v) for v in bbox)), "text/xml")

    def log_message(self, fmt, *args):
        sys.stderr.write("osm stand-in: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "site.osm"))
    args = ap.parse_args()
    Handler.data = Data(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
