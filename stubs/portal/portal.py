#!/usr/bin/env python3
"""STAND-IN for the report web portal (a sign-in and billing service, not rebuilt here).

Serves on this machine what ReportAccount and PolyStats call: link-code sign-in that a user
approves in the browser, polling, account status and profile, credits that are never there
(every report is unpaid), sign-out and the app ping. State lives in memory.
Start: python3 stubs/portal/portal.py [port]   (default 5080), then set ReportSite to
http://localhost:<port> in the program's settings.txt.
"""
import json, secrets, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

LINK_SECONDS = 600
links = {}     # device -> {code, expires, email, token}
tokens = {}    # token -> email


class Portal(BaseHTTPRequestHandler):
    def reply(self, obj, status=200, ctype="application/json"):
        body = obj.encode() if isinstance(obj, str) else json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def form(self):
        n = int(self.headers.get("Content-Length") or 0)
        return {k: v[0] for k, v in parse_qs(self.rfile.read(n).decode()).items()}

    def account(self):
        auth = self.headers.get("Authorization", "")
        return tokens.get(auth[7:]) if auth.startswith("Bearer ") else None

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/reports/link":
            code = parse_qs(url.query).get("code", [""])[0]
            return self.reply("<html><body><h1>Link USB Polygraph</h1><form method='post'>"
                              "Code <input name='code' value='%s'> E-mail <input name='email'>"
                              "<button>Approve</button></form></body></html>" % code, ctype="text/html")
        self.reply({"ok": False, "error": "NOT_FOUND"}, 404)

    def do_POST(self):
        path = urlparse(self.path).path
        f = self.form()
        if path == "/reports/link":
            for link in links.values():
                if link["code"] == f.get("code", "").strip().upper() and time.time() < link["expires"]:
                    link["email"] = f.get("email") or "examiner@localhost"
                    return self.reply("<html><body>Approved. You can close this page.</body></html>", ctype="text/html")
            return self.reply("<html><body>Unknown or expired code.</body></html>", 404, "text/html")
        api = path.rsplit("/", 1)[-1]
        if api == "link_start":
            device, code = secrets.token_hex(16), secrets.token_hex(3).upper()
            links[device] = {"code": code, "expires": time.time() + LINK_SECONDS, "email": None}
            host = self.headers.get("Host", "localhost")
            return self.reply({"ok": True, "code": code, "device": device, "interval": 2,
                               "expiresIn": LINK_SECONDS, "url": "http://%s/reports/link?code=%s" % (host, code)})
        if api == "link_poll":
            link = links.get(f.get("device", ""))
            if link is None:
                return self.reply({"ok": True, "status": "invalid"})
            if time.time() >= link["expires"]:
                return self.reply({"ok": True, "status": "expired"})
            if not link["email"]:
                return self.reply({"ok": True, "status": "pending"})
            token = secrets.token_hex(20)
            tokens[token] = link["email"]
            del links[f["device"]]
            return self.reply({"ok": True, "status": "approved", "token": token, "email": tokens[token]})
        if api == "app_ping.ashx":
            missing = [k for k in ("ev", "machine", "ver", "ts", "nonce", "sig") if not f.get(k)]
            if missing:
                return self.reply({"ok": False, "error": "MISSING " + ",".join(missing)}, 400)
            return self.reply({"ok": True, "latestVersion": f["ver"], "downloadUrl": "", "releaseNotes": "",
                               "mandatory": False, "messages": []})
        email = self.account()
        if email is None:
            return self.reply({"ok": False, "error": "NOT_SIGNED_IN"}, 401)
        if api == "account":
            return self.reply({"ok": True, "email": email, "credits": 0})
        if api == "profile":
            return self.reply({"ok": True, "email": email})
        if api == "use_credit":
            return self.reply({"ok": False, "error": "NO_CREDITS", "credits": 0})
        if api == "sign_out":
            tokens.pop(self.headers["Authorization"][7:], None)
            return self.reply({"ok": True})
        self.reply({"ok": False, "error": "NOT_FOUND"}, 404)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 5080), Portal).serve_forever()
