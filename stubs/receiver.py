#!/usr/bin/env python3
"""Enigma2 receiver stand-in for EnigmaSuite's tests and tries: a plain device stand-in, not a
receiver. It serves one box from a data folder on one address (a 127.0.0.x address, or one of the
test namespace's), with the three services that EnigmaBoxService talks to:

- HTTP on port 80: the web API paths the program requests, answered from box.json and from what
  earlier requests changed (zap, timers, AutoTimer rules, recordings);
- FTP on port 21: user root with an empty password, the data folder as its root (pyftpdlib);
- Telnet on port 23: a login prompt, then `cat PATH` under the data folder, `init N`, or any other
  line run in the shell.

Remote keys, messages, power states, logins and runlevels are appended to log.txt in the data
folder. Start: /usr/bin/python3 stubs/receiver.py [--host 127.0.0.2] [--data stubs/box] [--no-ftp]
"""
import argparse
import json
import logging
import os
import socketserver
import subprocess
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import quoteattr

HERE = os.path.dirname(os.path.abspath(__file__))


class Box:
    """The receiver's state: box.json with its relative times made absolute at start."""

    def __init__(self, data_dir):
        self.data_dir = data_dir
        self.lock = threading.RLock()
        with open(os.path.join(data_dir, "box.json"), encoding="utf-8") as f:
            data = json.load(f)
        now = int(time.time())
        self.about = data["about"]
        self.bouquets = data["bouquets"]
        self.events = {ref: [dict(e, begin=now + e["begin"]) for e in evs] for ref, evs in data["events"].items()}
        self.timers = [dict(t, begin=now + t["begin"], end=now + t["end"]) for t in data["timers"]]
        self.autotimers = data["autotimers"]
        self.movies = [dict(m, recordingtime=now + m["recordingtime"]) for m in data["movies"]]
        self.channels = {c["ref"]: c["name"] for b in self.bouquets for c in b["channels"] if not c["ref"].startswith("1:64:")}
        self.current = next(iter(self.channels))

    def log(self, line):
        with self.lock, open(os.path.join(self.data_dir, "log.txt"), "a", encoding="utf-8") as f:
            f.write(line + "\n")

    def on_air(self, ref):
        now = time.time()
        return next((e for e in self.events.get(ref, []) if e["begin"] <= now < e["begin"] + e["duration"]), None)


def web_handler(box):
    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *args):
            pass

        def send(self, status, body, ctype="application/json"):
            if not isinstance(body, bytes):
                body = (json.dumps(body) if ctype == "application/json" else body).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def ok(self, found=True, what="not found"):
            self.send(200 if found else 404, {"result": found, "message": "" if found else what})

        def do_GET(self):
            url = urlsplit(self.path)
            q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
            route = getattr(self, "get_" + url.path.strip("/").replace("/", "_"), None)
            if route is None:
                self.send(404, {"result": False, "message": "unknown path " + url.path})
                return
            try:
                with box.lock:
                    route(q)
            except (KeyError, ValueError) as e:
                self.send(400, {"result": False, "message": "bad request: %s" % e})

        def get_api_about(self, q):
            self.send(200, {"info": box.about})

        def remote(self, key):
            box.log("key %d" % int(key))
            self.ok()

        def get_api_remotecontrol(self, q):
            self.remote(q["key"])

        def get_web_remotecontrol(self, q):
            self.remote(q["command"])

        def get_api_message(self, q):
            box.log("message type=%s timeout=%s %s" % (q["type"], q["timeout"], q["text"]))
            self.ok()

        def get_api_powerstate(self, q):
            box.log("power %d" % int(q["newstate"]))
            self.ok()

        def get_grab(self, q):
            with open(os.path.join(HERE, "grab.jpg"), "rb") as f:
                self.send(200, f.read(), "image/jpeg")

        def get_api_zap(self, q):
            if q["sRef"] in box.channels:
                box.current = q["sRef"]
            self.ok(q["sRef"] in box.channels, "unknown service")

        def get_api_getcurrent(self, q):
            event = box.on_air(box.current) or {}
            self.send(200, {"info": {
                "name": box.channels[box.current],
                "title": event.get("title", ""), "description": event.get("shortdesc", ""),
                "begin_timestamp": event.get("begin", 0), "duration": event.get("duration", 0)}})

        def get_api_bouquets(self, q):
            self.send(200, {"bouquets": [[b["ref"], b["name"]] for b in box.bouquets]})

        @staticmethod
        def services(bouquet):
            return [{"servicereference": c["ref"], "servicename": c["name"]} for c in bouquet["channels"]]

        def get_api_getservices(self, q):
            bouquet = next((b for b in box.bouquets if b["ref"] == q["sRef"]), None)
            if bouquet is None:
                self.ok(False, "unknown bouquet")
            else:
                self.send(200, {"services": self.services(bouquet)})

        def get_api_getallservices(self, q):
            self.send(200, {"services": [{"servicereference": b["ref"], "servicename": b["name"],
                                          "subservices": self.services(b)} for b in box.bouquets]})

        def get_api_epgservice(self, q):
            if q["sRef"] not in box.channels:
                self.ok(False, "unknown service")
                return
            self.send(200, {"events": [{"id": e["id"], "title": e["title"], "shortdesc": e["shortdesc"],
                                        "longdesc": e["longdesc"], "begin_timestamp": e["begin"],
                                        "duration": e["duration"]}
                                       for e in box.events.get(q["sRef"], [])]})

        def get_api_timerlist(self, q):
            self.send(200, {"timers": box.timers})

        def get_api_timeradd(self, q):
            if q["sRef"] not in box.channels:
                self.ok(False, "unknown service")
                return
            box.timers.append({"eit": 0, "serviceref": q["sRef"], "name": q["name"], "description": q["description"],
                               "begin": int(q["begin"]), "end": int(q["end"]), "state": 0})
            self.ok()

        def get_api_timerdelete(self, q):
            key = (q["sRef"], int(q["begin"]), int(q["end"]))
            kept = [t for t in box.timers if (t["serviceref"], t["begin"], t["end"]) != key]
            found = len(kept) < len(box.timers)
            box.timers[:] = kept
            self.ok(found, "no such timer")

        def get_autotimer(self, q):
            rules = "".join("<timer name=%s match=%s id=%s />\n" % (
                quoteattr(r["name"]), quoteattr(r["match"]), quoteattr(r["id"])) for r in box.autotimers)
            self.send(200, "<?xml version=\"1.0\" ?>\n<autotimer version=\"7\">\n%s</autotimer>\n" % rules, "application/xml")

        def get_autotimer_remove(self, q):
            kept = [r for r in box.autotimers if r["id"] != q["id"]]
            found = len(kept) < len(box.autotimers)
            box.autotimers[:] = kept
            self.send(200 if found else 404, "<e2simplexmlresult><e2state>%s</e2state></e2simplexmlresult>" % found, "application/xml")

        def get_api_autotimer_reload(self, q):
            self.ok()

        def get_api_movielist(self, q):
            self.send(200, {"movies": box.movies})

        def get_api_moviedelete(self, q):
            kept = [m for m in box.movies if m["serviceref"] != q["sRef"]]
            found = len(kept) < len(box.movies)
            box.movies[:] = kept
            self.ok(found, "no such recording")

    return Handler


def telnet_handler(box):
    class Handler(socketserver.StreamRequestHandler):
        def handle(self):
            self.wfile.write(b"login: ")
            user = self.rfile.readline().decode("utf-8", "replace").strip()
            box.log("login " + user)
            self.wfile.write(user.encode("utf-8") + b"\r\n")  # the terminal's echo ends the prompt line
            for raw in self.rfile:
                line = raw.decode("utf-8", "replace").strip()
                if line.startswith("cat "):
                    path = os.path.join(box.data_dir, line[4:].strip().lstrip("/"))
                    try:
                        with open(path, "rb") as f:
                            out = f.read()
                    except OSError as e:
                        out = ("cat: %s: %s\n" % (line[4:].strip(), e.strerror)).encode()
                elif line.startswith("init "):
                    box.log("init " + line[5:].strip())
                    out = b""
                elif line:
                    run = subprocess.run(line, shell=True, cwd=box.data_dir, capture_output=True, timeout=10)
                    out = run.stdout + run.stderr
                else:
                    out = b""
                self.wfile.write(out)
                self.wfile.flush()

    return Handler


class ThreadingTCPServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description="Enigma2 receiver stand-in")
    parser.add_argument("--host", default="127.0.0.2")
    parser.add_argument("--data", default=os.path.join(HERE, "box"))
    parser.add_argument("--no-ftp", action="store_true", help="serve HTTP and Telnet only")
    args = parser.parse_args()
    box = Box(os.path.abspath(args.data))

    servers = [ThreadingHTTPServer((args.host, 80), web_handler(box)),
               ThreadingTCPServer((args.host, 23), telnet_handler(box))]
    for server in servers:
        threading.Thread(target=server.serve_forever, daemon=True).start()

    if args.no_ftp:
        print("ready", flush=True)
        threading.Event().wait()
    from pyftpdlib.authorizers import DummyAuthorizer
    from pyftpdlib.handlers import FTPHandler
    from pyftpdlib.servers import FTPServer
    logging.basicConfig(level=logging.WARNING)
    authorizer = DummyAuthorizer()
    authorizer.add_user("root", "", box.data_dir, perm="elradfmwMT")
    FTPHandler.authorizer = authorizer
    ftp = FTPServer((args.host, 21), FTPHandler)
    print("ready", flush=True)
    ftp.serve_forever()


if __name__ == "__main__":
    main()
