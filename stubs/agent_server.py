#!/usr/bin/env python3
"""Stand-in for the agent server: it registers agents, answers their heartbeats and
configuration requests and takes the data they post. Python's standard library only; https only.

    python3 stubs/agent_server.py --state state.json [--port 8443] [--log requests.log]
                                  [--cert stubs/agent_server_cert.pem] [--key stubs/agent_server_key.pem] [--stop-on-eof]
                                  [--files DIR]

The state file (JSON) is read on every request, so a tester can edit it while the server runs:
    site_key        the site key that registration accepts
    agents          {guid: {"hostname": ...}}: the agents it knows; it adds one for each
                    registration, and a removed one is answered 404 (the agent registers again)
    configuration   the configuration answer, {"agent_config": {"version": N, ...}, ...}; the heartbeat
                    answer's version is agent_config.version (none when it is missing)
    commands        [{"id": 7, "verb": "module:command"}]: each is handed out once, to the next heartbeat
    disabled, uninstall, agent_version, agent_download: passed on in every heartbeat answer
Every request it receives is appended to the log as one JSON line: method, path, headers, body, status.
"""
import argparse
import json
import os
import ssl
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA_PATHS = ("api/agent/agent_errors", "api/agent/cloud_inventory/reset",
              "api/agent/cloud_inventory/diff", "api/kpi_entry/kpi_ping")
LOCK = threading.Lock()


def load_state(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save_state(path, state):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(state, f, indent=2)
    os.replace(tmp, path)


def answer(state, path, body):
    """Returns (status, answer, changed) for a request; changed tells whether state must be saved."""
    meta = body.get("meta") or {}
    agents = state.setdefault("agents", {})
    if path.endswith("api/agent/register"):
        if meta.get("key") != state.get("site_key"):
            return 403, {"errors": [{"status": "403", "title": "Unknown site key"}]}, False
        guid = str(uuid.uuid4())
        agents[guid] = {"hostname": ((body.get("data") or {}).get("attributes") or {}).get("hostname")}
        return 201, {"data": {"type": "agent", "id": guid}}, True
    known = meta.get("uuid") in agents
    if path.endswith("api/agent/heartbeat"):
        if not known:
            return 404, {"errors": [{"status": "404", "title": "Unknown agent"}]}, False
        data = {key: state[key] for key in ("agent_version", "agent_download", "disabled", "uninstall") if key in state}
        version = ((state.get("configuration") or {}).get("agent_config") or {}).get("version")
        if version is not None:
            data["version"] = version
        data["commands"] = state.get("commands") or []
        state["commands"] = []
        return 200, {"data": data}, bool(data["commands"])
    if path.endswith("api/agent/configuration"):
        if not known:
            return 404, {"errors": [{"status": "404", "title": "Unknown agent"}]}, False
        return 200, state.get("configuration") or {}, False
    if path.endswith(DATA_PATHS):
        if not known:
            return 404, {"errors": [{"status": "404", "title": "Unknown agent"}]}, False
        data = body.get("data")
        return 200, {"meta": {"received": len(data) if isinstance(data, list) else int(data is not None)}}, False
    return 404, {"errors": [{"status": "404", "title": "Unknown endpoint"}]}, False


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        path = "/".join(part for part in self.path.split("?")[0].split("/") if part)
        try:
            body = json.loads(raw) if raw else {}
        except ValueError:
            body = None
        with LOCK:
            state = load_state(self.server.state_path)
            if self.command != "POST":
                status, reply, changed = 405, {"errors": [{"status": "405", "title": "POST only"}]}, False
            elif not isinstance(body, dict):
                status, reply, changed = 400, {"errors": [{"status": "400", "title": "Body is not a JSON object"}]}, False
            else:
                status, reply, changed = answer(state, path, body)
            if changed:
                save_state(self.server.state_path, state)
            entry = {"time": time.time(), "method": self.command, "path": self.path,
                     "headers": dict(self.headers), "body": body if body is not None else raw, "status": status}
            with open(self.server.log_path, "a", encoding="utf-8") as log:
                log.write(json.dumps(entry) + "\n")
        out = json.dumps(reply).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/vnd.api+json")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def do_GET(self):
        """Serves a file of the --files folder (an offered agent download); anything else as do_POST."""
        name = os.path.basename(self.path.split("?")[0])
        path = os.path.join(self.server.files_dir, name) if self.server.files_dir and name else None
        if not path or not os.path.isfile(path):
            return self.do_POST()
        with open(path, "rb") as f:
            out = f.read()
        with LOCK, open(self.server.log_path, "a", encoding="utf-8") as log:
            log.write(json.dumps({"time": time.time(), "method": "GET", "path": self.path,
                                  "headers": dict(self.headers), "body": "", "status": 200}) + "\n")
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    do_PUT = do_PATCH = do_DELETE = do_POST

    def log_message(self, format, *args):
        pass


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Stand-in for the agent server")
    parser.add_argument("--state", required=True)
    parser.add_argument("--port", type=int, default=8443, help="0 picks a free port")
    parser.add_argument("--log", help="request log (default: <state>.log)")
    parser.add_argument("--cert", default=os.path.join(here, "agent_server_cert.pem"))
    parser.add_argument("--key", default=os.path.join(here, "agent_server_key.pem"))
    parser.add_argument("--files", help="folder whose files GET requests download (offered agent versions)")
    parser.add_argument("--stop-on-eof", action="store_true", help="stop when standard input closes (tests)")
    args = parser.parse_args()
    if args.stop_on_eof:
        threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()

    server = ThreadingHTTPServer(("localhost", args.port), Handler)
    server.state_path = os.path.abspath(args.state)
    server.log_path = os.path.abspath(args.log or args.state + ".log")
    server.files_dir = os.path.abspath(args.files) if args.files else None
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("listening on https://localhost:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
