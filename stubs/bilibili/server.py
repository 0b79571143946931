#!/usr/bin/env python3
"""Stand-in for the live site's servers and the chat robot API, which can't be had here.

Plain replacements that let the project's code run on this machine (start.sh points the site's
host names at 127.0.0.1 and makes them a trusted certificate):
- the chat feed on TCP 788, in the packets DanmuClient2 writes and reads;
- HTTP (80) and HTTPS (443) for live.bilibili.com, api.live.bilibili.com, passport.bilibili.com
  and openapi.tuling123.com: the room page, room info, recent chat, sign-in, send, chat robot;
- /_standin/push and /_standin/drop on any of those ports, to drive the feed in runs and tests;
  /_standin/outage, the sign-in hosts answering with an error page for some seconds.
Rooms, accounts and robot keys come from data.json beside this file.
"""
import base64, json, os, secrets, socket, socketserver, ssl, struct, sys, threading, time
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs
from cryptography.hazmat.primitives import serialization
from cryptography.hazmat.primitives.asymmetric import rsa, padding

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = json.load(open(os.path.join(HERE, "data.json"), encoding="utf-8"))
ROOMS = {r["id"]: r for r in DATA["rooms"]}
SHORT = {r["short"]: r["id"] for r in DATA["rooms"]}
LOCK = threading.Lock()
FEEDS = {}        # real room id -> list of sockets joined to it
RECENT = {}       # real room id -> recent chat lines for /ajax/msg
SESSIONS = {}     # SESSDATA / access token -> account
HASHES = set()
OUTAGE = [0.0]    # until when the sign-in hosts answer with an error page
KEY = rsa.generate_private_key(public_exponent=65537, key_size=1024)
PUBLIC_PEM = KEY.public_key().public_bytes(serialization.Encoding.PEM,
                                           serialization.PublicFormat.SubjectPublicKeyInfo).decode()


def real_id(room):
    room = str(room)
    return SHORT.get(room, room)


def packet(op, body):
    return struct.pack(">IHHII", 16 + len(body), 16, 1, op, 1) + body


def count_packet(room):
    return struct.pack(">IHHII", 20, 16, 1, 3, 1) + struct.pack(">I", ROOMS.get(room, {}).get("viewers", 1))


def push(room, message):
    """Sends one message to every connection joined to the room."""
    room = real_id(room)
    data = packet(5, json.dumps(message, ensure_ascii=False).encode("utf-8"))
    with LOCK:
        socks = list(FEEDS.get(room, []))
    for s in socks:
        try:
            s.sendall(data)
        except OSError:
            pass
    return len(socks)


def chat(room, text, uid, uname, isadmin=0):
    room = real_id(room)
    line = {"text": text, "uid": int(uid), "nickname": uname, "isadmin": int(isadmin), "vip": 0,
            "timeline": datetime.now().strftime("%Y-%m-%d %H:%M:%S")}
    with LOCK:
        RECENT.setdefault(room, []).append(line)
        RECENT[room] = RECENT[room][-10:]
    return push(room, {"info": [[0, 1, 25, 16777215, int(time.time())], text, [int(uid), uname, int(isadmin)]],
                       "cmd": "DANMU_MSG"})


class Feed(socketserver.BaseRequestHandler):
    def handle(self):
        sock, room = self.request, None
        try:
            while True:
                head = self.read(16)
                if head is None:
                    return
                length, _, _, op, _ = struct.unpack(">IHHII", head)
                body = self.read(max(0, length - 16)) if length > 16 else b""
                if body is None:
                    return
                if op == 7:
                    room = str(json.loads(body.decode("ascii"))["roomid"])
                    with LOCK:
                        FEEDS.setdefault(room, []).append(sock)
                    sock.sendall(count_packet(room))
                elif op == 2 and room is not None:
                    sock.sendall(count_packet(room))
        except (OSError, ValueError):
            pass
        finally:
            with LOCK:
                for socks in FEEDS.values():
                    if sock in socks:
                        socks.remove(sock)

    def read(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                return None
            data += part
        return data


class FeedServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def drop(room, seconds):
    """Closes the room's feed connections and refuses new feed connections for some seconds."""
    room = real_id(room)
    with LOCK:
        socks = FEEDS.pop(room, [])
    FEED_SERVER.shutdown()
    FEED_SERVER.server_close()
    for s in socks:
        try:
            s.shutdown(socket.SHUT_RDWR)
            s.close()
        except OSError:
            pass
    threading.Timer(seconds, start_feed).start()
    return len(socks)


def start_feed():
    global FEED_SERVER
    FEED_SERVER = FeedServer(("0.0.0.0", 788), Feed)
    threading.Thread(target=FEED_SERVER.serve_forever, daemon=True).start()


def account_of(cookie):
    for part in (cookie or "").split(";"):
        name, _, value = part.strip().partition("=")
        if name == "SESSDATA" and value in SESSIONS:
            return SESSIONS[value]
    return None


def login_answer(acc):
    token = secrets.token_hex(16)
    SESSIONS[token] = acc
    return {"code": 0, "data": {
        "token_info": {"mid": int(acc["mid"]), "access_token": token, "refresh_token": secrets.token_hex(16),
                       "expires_in": 2592000},
        "cookie_info": {"cookies": [{"name": "DedeUserID", "value": acc["mid"]},
                                    {"name": "SESSDATA", "value": token},
                                    {"name": "bili_jct", "value": secrets.token_hex(8)}]}}}


class Web(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host"), fmt % args))

    def answer(self, body, status=200, ctype="application/json; charset=utf-8"):
        if not isinstance(body, (str, bytes)):
            body = json.dumps(body, ensure_ascii=False)
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def form(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length).decode("utf-8") if length else ""
        return raw, {k: v[0] for k, v in parse_qs(raw, keep_blank_values=True).items()}

    def do_GET(self):
        self.route("GET", {})

    def do_POST(self):
        raw, form = self.form()
        self.raw = raw
        self.route("POST", form)

    def route(self, method, form):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        q.update(form)
        host = (self.headers.get("Host") or "").split(":")[0]
        path = url.path
        if path == "/_standin/push":
            return self.answer({"sent": self.push(q)})
        if path == "/_standin/drop":
            return self.answer({"dropped": drop(q["room"], float(q.get("seconds", 5)))})
        if path == "/_standin/outage":
            OUTAGE[0] = time.time() + float(q.get("seconds", 5))
            return self.answer({"until": OUTAGE[0]})
        if host in ("passport.bilibili.com", "api.live.bilibili.com") and time.time() < OUTAGE[0]:
            return self.answer("<html><body><h1>502 Bad Gateway</h1></body></html>", 502, "text/html")
        if host == "openapi.tuling123.com" and path == "/openapi/api/v2":
            return self.answer(self.robot())
        if host == "passport.bilibili.com":
            return self.passport(path, q)
        if host == "api.live.bilibili.com":
            return self.api_live(path, q)
        if path == "/live/getInfo":
            room = ROOMS.get(real_id(q.get("roomid", "")))
            if room is None:
                return self.answer({"code": -400, "msg": "房间不存在", "data": []})
            return self.answer({"code": 0, "msg": "ok", "data": {"ROOMID": int(room["id"]), "FANS_COUNT": room["fans"]}})
        if path == "/ajax/msg" and method == "POST":
            with LOCK:
                lines = list(RECENT.get(real_id(q.get("roomid", "")), []))
            return self.answer({"code": 0, "msg": "", "data": {"room": lines, "admin": []}})
        room = path.strip("/")
        if room.isdigit():
            # A room the site does not know has a page whose head names no id.
            script = "<script>\nvar ROOMID = %s;\n</script>\n" % real_id(room) if real_id(room) in ROOMS else ""
            page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>%s</title>\n%s</head><body></body></html>"
            return self.answer(page % (room, script), ctype="text/html; charset=utf-8")
        self.answer({"code": -404, "message": "not found"}, 404)

    def push(self, q):
        kind, room = q.get("kind", "chat"), q["room"]
        if kind == "chat":
            return chat(room, q["text"], q.get("uid", "1"), q.get("uname", "观众"), q.get("isadmin", 0))
        if kind == "gift":
            return push(room, {"cmd": "SEND_GIFT", "data": {"uname": q["uname"], "num": int(q.get("num", 1)),
                                                           "giftName": q["gift"]}})
        if kind == "welcome":
            return push(room, {"cmd": "WELCOME", "data": {"uname": q["uname"], "isadmin": int(q.get("isadmin", 0))}})
        return 0

    def passport(self, path, q):
        if path == "/api/oauth2/getKey":
            h = secrets.token_hex(8)
            HASHES.add(h)
            return self.answer({"code": 0, "data": {"hash": h, "key": PUBLIC_PEM}})
        if path == "/api/v2/oauth2/login":
            try:
                plain = KEY.decrypt(base64.b64decode(q.get("password", "")), padding.PKCS1v15()).decode("utf-8")
            except Exception:
                return self.answer({"code": -662, "message": "密码解密失败"})
            h = next((h for h in HASHES if plain.startswith(h)), None)
            acc = next((a for a in DATA["accounts"] if a["username"] == q.get("username")), None)
            if h is None:
                return self.answer({"code": -662, "message": "提交超时,请重新提交"})
            HASHES.discard(h)
            if acc is None or acc["password"] != plain[len(h):]:
                return self.answer({"code": -629, "message": "账号或者密码错误"})
            return self.answer(login_answer(acc))
        self.answer({"code": -404, "message": "not found"}, 404)

    def api_live(self, path, q):
        acc = account_of(self.headers.get("Cookie"))
        if path == "/User/getUserInfo":
            if acc is None:
                return self.answer({"code": -101, "msg": "请先登录", "data": []})
            return self.answer({"code": 0, "msg": "OK", "data": {"uname": acc["uname"], "uid": int(acc["mid"])}})
        if path == "/msg/send":
            if acc is None:
                return self.answer({"code": -101, "msg": "请先登录", "message": "请先登录", "data": []})
            chat(q.get("roomid", ""), q.get("msg", ""), acc["mid"], acc["uname"])
            return self.answer({"code": 0, "msg": "", "message": "", "data": []})
        self.answer({"code": -404, "message": "not found"}, 404)

    def robot(self):
        try:
            req = json.loads(self.raw)
            text = req["perception"]["inputText"]["text"]
            key = req["userInfo"]["apiKey"]
        except (ValueError, KeyError, TypeError):
            return {"intent": {"code": 4000}, "results": [{"resultType": "text", "values": {"text": "请求参数格式错误"}}]}
        if key not in DATA["tuling_keys"]:
            return {"intent": {"code": 4007}, "results": [{"resultType": "text", "values": {"text": "apikey不合法"}}]}
        return {"intent": {"code": 10004}, "results": [{"groupType": 1, "resultType": "text",
                                                         "values": {"text": "你说「%s」，我记住啦" % text}}]}


def main():
    cert, key = sys.argv[1], sys.argv[2]
    start_feed()
    http = ThreadingHTTPServer(("0.0.0.0", 80), Web)
    https = ThreadingHTTPServer(("0.0.0.0", 443), Web)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    https.socket = ctx.wrap_socket(https.socket, server_side=True)
    threading.Thread(target=https.serve_forever, daemon=True).start()
    print("stand-in ready", flush=True)
    http.serve_forever()


if __name__ == "__main__":
    main()
