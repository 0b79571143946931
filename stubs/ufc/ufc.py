#!/usr/bin/env python3
"""Stand-in for the Java add-on host (ufc.jar), a host program that is not rebuilt here.

Listens on 127.0.0.1:6668 in the wire format of stubs/Hprose/HproseClient.cs: per call one TCP
connection, one JSON line {"method": name, "args": [...]} in, one JSON line {"result": value} or
{"error": text} out. It prints each call it is handed; its Java add-ons are the list in addons.json,
which setEnable and uninstallAddon change for as long as it runs. shutdown ends it.
"""
import json, os, socketserver, sys, threading

HERE = os.path.dirname(os.path.abspath(__file__))
ADDONS = json.load(open(os.path.join(HERE, "addons.json"), encoding="utf-8"))
LOCK = threading.Lock()


def call(method, args):
    if method == "alive":
        return True
    if method in ("start", "stop", "admin"):
        print(method, args[0] if args else "*", flush=True)
    elif method in ("sendDMLog", "sendActionLog"):
        print(method, (args[0] or {}).get("logtext"), flush=True)
    elif method == "getJavaUpassistantAddon":
        with LOCK:
            return list(ADDONS)
    elif method == "setEnable":
        with LOCK:
            for addon in ADDONS:
                if addon["name"] == args[0]:
                    addon["enable"] = bool(args[1])
        print(method, args[0], args[1], flush=True)
    elif method == "uninstallAddon":
        with LOCK:
            ADDONS[:] = [a for a in ADDONS if a["name"] != args[0]]
        print(method, args[0], flush=True)
    elif method == "shutdown":
        print("shutdown", flush=True)
        threading.Thread(target=SERVER.shutdown).start()
    else:
        raise ValueError("no method " + method)
    return None


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        line = self.rfile.readline()
        if not line:
            return
        try:
            request = json.loads(line.decode("utf-8"))
            answer = {"result": call(request["method"], request.get("args") or [])}
        except Exception as e:
            answer = {"error": str(e)}
        self.wfile.write((json.dumps(answer, ensure_ascii=False) + "\n").encode("utf-8"))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True


if __name__ == "__main__":
    SERVER = Server(("127.0.0.1", 6668), Handler)
    print("ufc stand-in ready", flush=True)
    SERVER.serve_forever()
