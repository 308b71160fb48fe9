#!/usr/bin/env python3
"""Stand-in for the SD-WAN controller (Sdwan.Controller.exe, the server that commands the agents; not in this
repository). It serves only what the tray calls, on 127.0.0.1, with accounts held in memory:
GET /health, POST /api/v1/client-accounts/register and /login, GET /api/v1/client-accounts/me and
GET /api/v1/agents/client-status?nodeName=NAME.

Usage: python3 stubs/controller/controller.py [PORT]   (default 5088)
"""
import json
import secrets
import sys
import threading
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

SUBNET_CIDR = "10.66.0.0/24"
accounts = {}
lock = threading.Lock()


def now():
    return datetime.now(timezone.utc).isoformat()


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, body=None):
        data = json.dumps(body if body is not None else {}, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authenticated_account(self):
        """The account named by the two headers, seen now; else the 404 or 401 already sent."""
        username = self.headers.get("X-Sdwan-Username", "")
        account = accounts.get(username)
        if account is None:
            self.send_json(404, {"error": "no such account"})
            return None
        if self.headers.get("X-Sdwan-Api-Key", "") != account["apiKey"]:
            self.send_json(401, {"error": "api key rejected"})
            return None
        account["lastSeenAt"] = now()
        return account

    def do_GET(self):
        url = urlparse(self.path)
        with lock:
            if url.path == "/health":
                self.send_json(200, {"status": "ok"})
            elif url.path == "/api/v1/client-accounts/me":
                account = self.authenticated_account()
                if account is not None:
                    self.send_json(200, {"username": account["nodeName"]})
            elif url.path == "/api/v1/agents/client-status":
                account = self.authenticated_account()
                if account is not None:
                    self.send_json(200, self.client_status(account, parse_qs(url.query).get("nodeName", [""])[0]))
            else:
                self.send_json(404, {"error": "not found"})

    def do_POST(self):
        url = urlparse(self.path)
        if url.path not in ("/api/v1/client-accounts/register", "/api/v1/client-accounts/login"):
            self.send_json(404, {"error": "not found"})
            return
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))) or b"{}")
        except ValueError:
            body = {}
        username = str(body.get("username") or "").strip()
        password = str(body.get("password") or "")
        if not username or not password.strip():
            self.send_json(400, {"error": "username and password are required"})
            return
        with lock:
            account = accounts.get(username)
            if url.path.endswith("/register"):
                if account is not None:
                    self.send_json(409, {"error": "username taken"})
                    return
                account = {
                    "agentId": str(uuid.uuid4()),
                    "nodeName": username,
                    "password": password,
                    "apiKey": secrets.token_hex(16),
                    "managementAddress": self.client_address[0],
                    "virtualIp": "10.66.0.%d" % (len(accounts) + 2),
                    "registeredAt": now(),
                }
                accounts[username] = account
            elif account is None:
                self.send_json(404, {"error": "no such account"})
                return
            elif account["password"] != password:
                self.send_json(401, {"error": "wrong password"})
                return
            account["lastSeenAt"] = now()
            self.send_json(200, {"username": username, "apiKey": account["apiKey"]})

    @staticmethod
    def client_status(caller, node_name):
        current = accounts.get(node_name, caller)

        def item(account):
            return {
                "agentId": account["agentId"],
                "nodeName": account["nodeName"],
                "managementAddress": account["managementAddress"],
                "virtualIp": account["virtualIp"],
                "registeredAt": account["registeredAt"],
                "lastSeenAt": account.get("lastSeenAt"),
                "approvalStatus": "Approved",
                "isCurrent": account is current,
            }

        return {
            "serverTime": now(),
            "subnetCidr": SUBNET_CIDR,
            "currentAgent": item(current),
            "sameSubnetAgents": [item(account) for account in accounts.values()],
        }


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5088
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("controller stand-in on http://127.0.0.1:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
