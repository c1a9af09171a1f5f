#!/usr/bin/env python3
"""Stand-in for Razer Chroma's local REST service (Razer Synapse / Chroma SDK server) on
http://127.0.0.1:54235, for the calls Galvatia makes (Studio.Integrations.cs
ScanIntegrations, Studio.IntegrationEntries.cs, Studio.Main.cs LocalJson / ForgetChroma). Python 3
standard library only.

Run in the foreground:  python3 stubs/services/chroma.py [--port 54235] [--heartbeat-timeout 15]
                                                         [--session-uri TEMPLATE]
  --port               main port (env CHROMA_PORT, default 54235)
  --heartbeat-timeout  seconds without a heartbeat after which a session ends, as the real service
                       does (env CHROMA_HEARTBEAT_TIMEOUT, default 15; 0 = never)
  --session-uri        template of the "uri" returned by the init call, {port} is the session's port
                       (env CHROMA_SESSION_URI, default "http://localhost:{port}/chromasdk"); a test
                       can make it return an address the code must refuse, e.g.
                       "http://192.0.2.1:{port}/chromasdk" or "http://localhost:{port}/other"

Main port (127.0.0.1 only):
  GET  /razer/chromasdk   service info {"core", "device_supported", "version"}
  POST /razer/chromasdk   init; body {"title", "description", "author": {"name", "contact"},
                          "device_supported": [...], "category": "application"|"game"}; all required.
                          Opens the session on its own port (54236 upwards, 127.0.0.1 only) and answers
                          {"sessionid": N, "uri": "http://localhost:<port>/chromasdk"}.
Session port, live session:
  PUT    /chromasdk/heartbeat   {"tick": ms since init, "result": 0}
  PUT    /chromasdk/<group>     body {"effect": "CHROMA_STATIC", "param": {"color": 0x00BBGGRR}}
                                (or CHROMA_NONE, or CHROMA_CUSTOM with "param" kept as sent);
                                answers {"result": 0}, or {"result": 87} for a bad effect/colour.
                                <group> is a device (chromalink, keyboard, mouse, headset, mousepad,
                                keypad) or one the session declared in device_supported, compared
                                without case; "a/b" paths (e.g. chromalink/chromamouse) need each part
                                to be one of those. Unknown group: 404 {"result": 1168}.
  DELETE /chromasdk             uninit: the session ends, {"result": 0}.
  DELETE /chromasdk/<anything>  (e.g. remote/reconnect, razer/remote/route, as ForgetChroma sends):
                                also ends the session, {"result": 0}. Every DELETE path, also those
                                on an ended session, is listed in order in the session's "routesDeleted".
Session port, ended session (uninit, DELETE, or heartbeat timeout): every call answers
  404 {"result": 1168, "error": "session ended"}; the port stays open so later calls are recorded.
Malformed JSON: 400 {"result": 87}.  Colours are Chroma's BGR integer: R | G << 8 | B << 16.

Admin route (not part of the real service; for tests), main port:
  POST /__admin  {"sessionUri"?: TEMPLATE or null (back to the start value), "down"?: true|false}
                 sets the template of later sessions' "uri"; while "down", every other call on the
                 main port answers 503 {"result": 1168, "error": "service unavailable"}, as a stopped
                 Synapse leaves the program without an answer. Replies with the current options.

State, under $GALVATIA_STUBS (default /tmp/galvatia-stubs), started afresh by each start and
rewritten after every change:
  chroma.json           {"sessions": [...], "groups": {"<group>": {"effect", "color" (as sent),
                        "rgb" (#RRGGBB decoded), "session", "time"}}} - the colour last applied per group
  chroma-requests.log   one JSON line per request: time, port, method, path, body, status, reply
"""
import argparse
import json
import os
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from request_body import read_request_body

DEVICES = ["chromalink", "keyboard", "mouse", "headset", "mousepad", "keypad"]
NOT_FOUND = 1168
INVALID_PARAMETER = 87

lock = threading.RLock()
state = {"service": {}, "sessions": [], "groups": {}}
servers = {}
options = None
stub_dir = None
started = time.time()


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%S", time.localtime()) + ".%03d" % (int(time.time() * 1000) % 1000)


def public(value):
    if isinstance(value, dict):
        return {k: public(v) for k, v in value.items() if not k.startswith("_")}
    if isinstance(value, list):
        return [public(v) for v in value]
    return value


def save():
    with lock:
        tmp = os.path.join(stub_dir, "chroma.json.tmp")
        with open(tmp, "w", encoding="utf-8") as out:
            json.dump(public(state), out, indent=2, ensure_ascii=False)
        os.replace(tmp, os.path.join(stub_dir, "chroma.json"))


def record(port, method, path, body, status, reply):
    line = json.dumps({"time": now(), "port": port, "method": method, "path": path, "body": body,
                       "status": status, "reply": reply}, ensure_ascii=False)
    with lock:
        with open(os.path.join(stub_dir, "chroma-requests.log"), "a", encoding="utf-8") as log:
            log.write(line + "\n")


def bgr_to_rgb(value):
    return "#%02X%02X%02X" % (value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF)


def end_session(session, reason):
    if session["state"] == "live":
        session["state"] = "ended"
        session["ended"] = now()
        session["endedBy"] = reason


class Handler(BaseHTTPRequestHandler):
    server_version = "ChromaSDK-standin/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("chroma %s %s\n" % (self.server.server_address[1], fmt % args))

    def read_body(self):
        raw = read_request_body(self)
        text = raw.decode("utf-8", "replace")
        if not raw:
            return text, None, True
        try:
            return text, json.loads(text), True
        except ValueError:
            return text, None, False

    def answer(self, status, reply, body_text):
        data = json.dumps(reply).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)
        record(self.server.server_address[1], self.command, self.path, body_text, status, reply)

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def do_PUT(self):
        self.route()

    def do_DELETE(self):
        self.route()

    def route(self):
        text, body, valid = self.read_body()
        path = self.path.split("?", 1)[0].rstrip("/")
        with lock:
            if self.server.session is None:
                status, reply = self.main(path, body, valid)
            else:
                status, reply = self.session(self.server.session, path, body, valid)
            save()
        self.answer(status, reply, text)

    # main port
    def main(self, path, body, valid):
        if path == "/__admin" and self.command == "POST" and isinstance(body, dict):
            if "sessionUri" in body:
                options.session_uri = body["sessionUri"] or state["service"]["sessionUri"]
            if "down" in body:
                options.down = bool(body["down"])
            return 200, {"sessionUri": options.session_uri, "down": options.down}
        if options.down:
            return 503, {"result": NOT_FOUND, "error": "service unavailable"}
        if path.lower() != "/razer/chromasdk":
            return 404, {"result": NOT_FOUND, "error": "not found"}
        if self.command == "GET":
            return 200, {"core": "3.36.5", "device_supported": DEVICES, "version": "3.36.5"}
        if self.command != "POST":
            return 405, {"result": INVALID_PARAMETER, "error": "method not allowed"}
        if not valid or not isinstance(body, dict):
            return 400, {"result": INVALID_PARAMETER, "error": "invalid json"}
        author = body.get("author")
        missing = [k for k in ("title", "description", "category") if not isinstance(body.get(k), str) or not body.get(k)]
        if not isinstance(author, dict) or not isinstance(author.get("name"), str) or not isinstance(author.get("contact"), str):
            missing.append("author")
        supported = body.get("device_supported")
        if not isinstance(supported, list) or not all(isinstance(d, str) for d in supported):
            missing.append("device_supported")
        if not missing and body["category"] not in ("application", "game"):
            missing.append("category")
        if missing:
            return 400, {"result": INVALID_PARAMETER, "error": "invalid " + ", ".join(missing)}
        session = {"sessionid": len(state["sessions"]) + 1, "state": "live", "created": now(),
                   "app": {"title": body["title"], "description": body["description"], "author": author,
                           "category": body["category"]},
                   "device_supported": supported, "heartbeats": 0, "lastHeartbeat": None,
                   "routesDeleted": [], "groups": {}, "_t0": time.time(), "_seen": time.time()}
        port = open_session(session)
        session["port"] = port
        session["uri"] = options.session_uri.replace("{port}", str(port))
        state["sessions"].append(session)
        return 200, {"sessionid": session["sessionid"], "uri": session["uri"]}

    # session port
    def session(self, session, path, body, valid):
        low = path.lower()
        if not (low == "/chromasdk" or low.startswith("/chromasdk/")):
            return 404, {"result": NOT_FOUND, "error": "not found"}
        if self.command == "DELETE":
            session["routesDeleted"].append(path)
        if session["state"] != "live":
            return 404, {"result": NOT_FOUND, "error": "session ended"}
        sub = low[len("/chromasdk"):].strip("/")
        if self.command == "DELETE":
            end_session(session, "DELETE " + path)
            return 200, {"result": 0}
        if self.command != "PUT":
            return 405, {"result": INVALID_PARAMETER, "error": "method not allowed"}
        if not valid:
            return 400, {"result": INVALID_PARAMETER, "error": "invalid json"}
        session["_seen"] = time.time()
        if sub == "heartbeat":
            session["heartbeats"] += 1
            session["lastHeartbeat"] = now()
            return 200, {"tick": int((time.time() - session["_t0"]) * 1000), "result": 0}
        known = set(DEVICES) | set(d.lower() for d in session["device_supported"])
        parts = sub.split("/") if sub else []
        if not parts or any(p not in known for p in parts):
            return 404, {"result": NOT_FOUND, "error": "unknown device group"}
        if not isinstance(body, dict) or not isinstance(body.get("effect"), str):
            return 200, {"result": INVALID_PARAMETER}
        effect = body["effect"]
        entry = {"effect": effect, "session": session["sessionid"], "time": now()}
        if effect == "CHROMA_STATIC":
            param = body.get("param")
            color = param.get("color") if isinstance(param, dict) else None
            if not isinstance(color, int) or isinstance(color, bool) or color < 0 or color > 0xFFFFFF:
                return 200, {"result": INVALID_PARAMETER}
            entry["color"] = color
            entry["rgb"] = bgr_to_rgb(color)
        elif effect == "CHROMA_NONE":
            entry["color"] = None
            entry["rgb"] = None
        elif effect == "CHROMA_CUSTOM":
            if "param" not in body:
                return 200, {"result": INVALID_PARAMETER}
            entry["param"] = body["param"]
        else:
            return 200, {"result": INVALID_PARAMETER}
        state["groups"][sub] = entry
        session["groups"][sub] = entry
        return 200, {"result": 0}


class ChromaServer(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, address, session):
        self.session = session
        ThreadingHTTPServer.__init__(self, address, Handler)


def open_session(session):
    port = 54236 if options.port == 54235 else options.port + 1
    port = max([port] + [p + 1 for p in servers])
    while True:
        try:
            server = ChromaServer(("127.0.0.1", port), session)
            break
        except OSError:
            port += 1
    servers[port] = server
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return port


def watchdog():
    while True:
        time.sleep(1)
        if options.heartbeat_timeout <= 0:
            continue
        with lock:
            changed = False
            for session in state["sessions"]:
                if session["state"] == "live" and time.time() - session["_seen"] > options.heartbeat_timeout:
                    end_session(session, "heartbeat timeout")
                    changed = True
            if changed:
                save()


def main():
    global options, stub_dir
    parser = argparse.ArgumentParser(description="Razer Chroma local REST service stand-in")
    parser.add_argument("--port", type=int, default=int(os.environ.get("CHROMA_PORT", "54235")))
    parser.add_argument("--heartbeat-timeout", type=float,
                        default=float(os.environ.get("CHROMA_HEARTBEAT_TIMEOUT", "15")))
    parser.add_argument("--session-uri", default=os.environ.get("CHROMA_SESSION_URI", "http://localhost:{port}/chromasdk"))
    options = parser.parse_args()
    options.down = False
    stub_dir = os.environ.get("GALVATIA_STUBS") or "/tmp/galvatia-stubs"
    os.makedirs(stub_dir, exist_ok=True)
    open(os.path.join(stub_dir, "chroma-requests.log"), "w").close()
    state["service"] = {"port": options.port, "started": now(), "heartbeatTimeout": options.heartbeat_timeout,
                        "sessionUri": options.session_uri}
    save()
    main_server = ChromaServer(("127.0.0.1", options.port), None)
    threading.Thread(target=watchdog, daemon=True).start()
    sys.stderr.write("chroma stand-in on http://127.0.0.1:%d/razer/chromasdk, state in %s\n" % (options.port, stub_dir))
    try:
        main_server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
