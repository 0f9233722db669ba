#!/usr/bin/env python3
"""Stand-in for the county web service (atwsAuthService.php) that AuthService talks to.

Serves every action the client posts, in the reply format AuthService parses, from the state in
data.json (registration codes, workstations, the check queue). State lives in memory for the run.
Usage: python3 stubs/service.py [port]   (default 8765; endpoint http://127.0.0.1:PORT/atwsAuthService.php)
"""
import json, os, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = json.load(open(os.environ.get("CASHBOOK_STUB_DATA", os.path.join(HERE, "data.json"))))


def xml(fields):
    return "".join(f"<{k}>{escape(str(v))}</{k}>" for k, v in fields.items())


def check(num):
    return next((c for c in STATE["checks"] if c["CheckNumber"] == num), None)


def handle(f):
    action, uuid = f.get("action", ""), f.get("UUID", "")
    ws = STATE["workstations"].get(uuid)
    if action == "token":
        if ws is None:
            return "NOT_REGISTERED"
        if not ws["active"]:
            return "NOT_ACTIVE"
        ws["token"] = secrets.token_hex(16)
        return ws["token"]
    if action == "register2":
        code = STATE["registration_codes"].get(f.get("code", ""))
        if code is None or str(code["CB"]) != f.get("CB", "0"):
            return "BAD_CODE"
        STATE["workstations"][uuid] = {"name": f.get("name", ""), "check_printer": f.get("printer", ""),
                                       "check_printer_enabled": 1, "active": True,
                                       "county_number": code["county_number"], "countyName": code["countyName"],
                                       "version": f.get("version", "1.0"), "auto_update": 0,
                                       "CBR": int(code["CB"] == 1), "ATWS": int(code["CB"] == 0)}
        return "OK"
    if action == "reportSpecs":
        return "OK"
    if ws is None:
        return "<response><error>NOT_REGISTERED</error></response>"
    if action == "workstation":
        keys = ["county_number", "check_printer_enabled", "name", "check_printer", "version", "auto_update",
                "countyName", "CBR", "ATWS"]
        return "<response><data>" + xml({k: ws[k] for k in keys}) + "</data></response>"
    num = int(f.get("chknum", "0") or 0)
    c = check(num)
    if action == "checks":
        rows = "".join("<row>" + xml({k: x[k] for k in ["CheckNumber", "Payee", "PaymentAmount", "CheckDate",
                                                         "CompanyName"]}) + "</row>" for x in STATE["checks"])
        return "<response><data>" + rows + "</data></response>"
    if action == "checkinfo":
        row = "" if c is None else "<row>" + xml({k: v for k, v in c.items() if k != "locked_by"}) + "</row>"
        return "<response><data>" + row + "</data></response>"
    if action == "lock":
        if c is None or c.get("locked_by") not in (None, uuid):
            return "LOCKED"
        c["locked_by"] = uuid
        return "OK"
    if action == "unlock":
        for x in STATE["checks"]:
            if x.get("locked_by") == uuid and num in (0, x["CheckNumber"]):
                x["locked_by"] = None
        return "OK"
    if action == "printed":
        if c is None or c.get("locked_by") not in (None, uuid):
            return "NOT_LOCKED"
        STATE["checks"].remove(c)
        return "OK"
    if action == "workstationUpdate":
        ws["name"], ws["check_printer"] = f.get("name", ""), f.get("printer", "")
        return "OK"
    if action == "preUpdate":
        return "<response><data>" + xml({"version": STATE["latest_version"], "location": STATE["download_url"]}) + "</data></response>"
    if action == "postUpdate":
        ws["version"] = f.get("version", ws["version"])
        return "OK"
    if action == "pushDiagnostics":
        ws["diagnostics"] = f.get("log", "")
        return "OK"
    return "UNKNOWN_ACTION"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive: the client reuses its connection
    def reply(self, code, body):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode(), keep_blank_values=True)
        self.reply(200, handle({k: v[0] for k, v in form.items()}).encode())

    def do_GET(self):
        path = STATE.get("download_file")
        if self.path.startswith("/download") and path and os.path.exists(os.path.join(HERE, path)):
            self.reply(200, open(os.path.join(HERE, path), "rb").read())
        else:
            self.reply(404, b"")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
