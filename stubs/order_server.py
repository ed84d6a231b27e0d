#!/usr/bin/env python3
"""Stand-in for the shop's order server (the REST API at apiEndpoint), for tests and tries.

Serves, on loopback only, what JobLoader and MainWindow call: machine status, employee login
and logout, the next batch or a batch by id, the gang sheets of a batch, job or order, their
layout XML, the heights recorded back, and blank placeholder PNGs as art. All answers are
worked out from the data file stubs/orders.json; heights are kept in memory while it runs.

    python3 stubs/order_server.py [port] [data file]      (port 5055 by default)
"""
import json
import os
import re
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5055
DATA = json.load(open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "orders.json")))
LOADABLE = ("print_ready", "printing")
RECORDED = {"print_jobs": {}, "print_orders": {}}


def blank_png():
    """A 1x1 white PNG, the placeholder for every piece of art."""
    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 1, 1, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(b"\x00\xff\xff\xff")) + chunk(b"IEND", b""))


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status, self.message = status, message


def employee(employee_id):
    match = [e for e in DATA["employees"] if str(e["id"]) == str(employee_id)]
    if not match:
        raise Refused(403, "Employee %s is not known at this shop." % employee_id)
    return match[0]


def find_batch(batch_id):
    match = [b for b in DATA["batches"] if str(b["id"]) == str(batch_id)]
    if not match:
        raise Refused(404, "Batch %s not found." % batch_id)
    return match[0]


def variant_of(query):
    value = query.get("variant_type", "")
    return "" if value in ("", "legacy") else value


def sheets_for(scope, scope_id, query):
    """The sheets of a batch, job or order in job order, after after_job_id, in the asked variant."""
    key = {"print_batches": "batch_id", "print_jobs": "job_id", "print_orders": "order_id"}[scope]
    sheets = [s for s in DATA["sheets"] if str(s[key]) == str(scope_id)]
    if not sheets and scope != "print_batches":
        raise Refused(404, "%s %s not found." % (key[:-3].capitalize(), scope_id))
    if query.get("after_job_id"):
        after = int(query["after_job_id"].lstrip("Jj"))
        sheets = [s for s in sheets if s["job_id"] > after]
    variant = variant_of(query)
    if variant:
        sheets = [s for s in sheets if variant in s.get("variants", [])]
    if query.get("chunk"):
        sheets = [s for s in sheets if s["chunk"] == int(query["chunk"])]
    elif query.get("chunked") != "true":
        # Unless chunks are asked for, a chunked job comes as one whole sheet.
        sheets = [dict(s, chunk=1, chunk_count=1, height=s["height"] * s["chunk_count"])
                  for s in sheets if s["chunk"] == 1]
    return sorted(sheets, key=lambda s: (s["job_id"], s["chunk"])), variant


def sheet_json(sheet, variant, base):
    out = {k: v for k, v in sheet.items() if k not in ("variants", "batch_id", "height")}
    out["url"] = "%s/art/%s%s" % (base, variant + "/" if variant else "", sheet["filename"])
    for scope, key in (("print_jobs", "job_id"), ("print_orders", "order_id")):
        if sheet[key] in RECORDED[scope]:
            out["chunk_length"] = RECORDED[scope][sheet[key]]
    return out


def batch_json(batch, query):
    """A batch as Batch deserializes it, or Refused where the data says it can't be loaded."""
    if batch["workflow_state"] not in LOADABLE:
        raise Refused(422, "Batch %s is %s and can't be loaded." % (batch["id"], batch["workflow_state"].replace("_", " ")))
    if batch["decoration_type"] not in DATA["machine"]["decoration_types"]:
        raise Refused(403, "Batch %s is a %s batch; %s prints %s only." % (
            batch["id"], batch["decoration_type"], DATA["machine"]["name"], ", ".join(DATA["machine"]["decoration_types"])))
    sheets, _ = sheets_for("print_batches", batch["id"], dict(query, variant_type=""))
    if not sheets:
        raise Refused(422, "Batch %s has no jobs left to print." % batch["id"])
    out = {k: v for k, v in batch.items() if k not in ("assigned_machine", "processing_variants", "auto_load")}
    out["jobs_count"] = len({s["job_id"] for s in sheets})
    assigned = batch.get("assigned_machine")
    if assigned and assigned != DATA["machine"]["name"]:
        out["assignment_warning"] = "Batch %s is assigned to %s." % (batch["id"], assigned)
    variant = variant_of(query)
    if variant:
        ready = [s for s in sheets if variant in s.get("variants", [])]
        out["variant_status"] = {"variant_type": variant, "total": len(sheets), "ready": len(ready),
                                 "processing": variant in batch.get("processing_variants", [])}
    return out


def next_batch(query):
    skip = {int(i) for i in query.get("skip_batch_ids", "").split(",") if i.strip()}
    wanted = query.get("variant_type")
    for batch in sorted(DATA["batches"], key=lambda b: b["id"]):
        if batch["id"] in skip or (query.get("auto_load") == "true" and not batch.get("auto_load")):
            continue
        if wanted is not None and (batch.get("variant_type") or "legacy") != wanted:
            continue
        try:
            return batch_json(batch, query)
        except Refused:
            continue
    raise Refused(404, "No batch waiting to print.")


def layout_xml(sheets):
    """A Wasatch job for the sheets: one FILE a sheet, the LAYOUT height their printed length."""
    height = sum(s["height"] * s["quantity"] for s in sheets)
    files = "".join("<FILE COPIES=\"%d\">%s</FILE>" % (s["quantity"], escape(s["filename"])) for s in sheets)
    return '<?xml version="1.0"?><WASATCH ACTION="JOB"><LAYOUT NOTES="" height="%s">%s</LAYOUT></WASATCH>' % (
        round(height, 3), files)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")

    def do_PUT(self):
        self.answer("PUT")

    def answer(self, method):
        url = urlsplit(self.path)
        path = url.path.strip("/")
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[-1] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        try:
            if method == "GET" and path.startswith("art/"):
                return self.send(200, blank_png(), "image/png")
            if self.headers.get("Authorization") != "Token token=" + DATA["token"]:
                raise Refused(401, "This machine's token is not valid.")
            self.route(method, path, query, form)
        except Refused as refused:
            self.send(refused.status, json.dumps({"message": refused.message}))

    def route(self, method, path, query, form):
        base = "http://" + self.headers.get("Host", "127.0.0.1:%d" % PORT)
        params = dict(query, **form)
        if method == "GET" and path == "status/machine":
            machine = {k: v for k, v in DATA["machine"].items() if k != "decoration_types"}
            return self.send(200, json.dumps(machine))
        if method == "POST" and path == "employees/login":
            match = [e for e in DATA["employees"] if e["access_pin"] == form.get("access_pin")]
            if not match:
                raise Refused(401, "No employee has that PIN.")
            return self.send(200, json.dumps({"message": "Signed in.", "employee_id": match[0]["id"],
                                              "employee_name": match[0]["name"]}))
        m = re.fullmatch(r"employees/(\d+)/logout", path)
        if method == "POST" and m:
            return self.send(200, json.dumps({"message": "%s signed out." % employee(m.group(1))["name"]}))
        employee(params.get("employee_id"))
        if method == "GET" and path == "print_batches":
            return self.send(200, json.dumps(next_batch(query)))
        m = re.fullmatch(r"print_batches/(\d+)/batch_by_id", path)
        if method == "GET" and m:
            return self.send(200, json.dumps(batch_json(find_batch(m.group(1)), query)))
        m = re.fullmatch(r"(print_batches|print_jobs|print_orders)/(\d+)(/layout)?", path)
        if method == "GET" and m:
            if m.group(1) == "print_batches":
                find_batch(m.group(2))
            sheets, variant = sheets_for(m.group(1), m.group(2), query)
            if m.group(3):
                return self.send(200, layout_xml(sheets), "application/xml")
            return self.send(200, json.dumps([sheet_json(s, variant, base) for s in sheets]))
        if method == "PUT" and m and m.group(1) != "print_batches" and not m.group(3):
            sheets_for(m.group(1), m.group(2), {"chunked": "true"})
            RECORDED[m.group(1)][int(m.group(2))] = float(params["chunk_length"])
            return self.send(200, json.dumps({"message": "Length recorded.", "chunk_length": float(params["chunk_length"])}))
        raise Refused(404, "No such route: %s %s" % (method, path))

    def send(self, status, body, kind="application/json"):
        body = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
