#!/usr/bin/env python3
"""Stand-in for Pulse 1993's update server and account API, the HTTPS hosts the code names:
https://updates.example/ (Studio.Types.cs FetchLatestRelease: GET /updates/latest.json;
Studio.Account.cs DownloadAvailableUpdate: GET /downloads/<file>) and
https://studio-updates.example/ (Studio.cs updateOrigin; AccountRequest: POST
/api/account/cli/<action>). Python 3 standard library only.
Both names point at 127.0.0.1 and carry a certificate from a local CA that Mono trusts: run
stubs/services/setup-hosts.sh first (start.sh does). One server answers both names.

Run in the foreground:  python3 stubs/services/updates.py [options]
  --offer VERSION      version offered in latest.json (env GALVATIA_OFFER_VERSION, default 0.15.10;
                       the product is 0.15.2, so "0.15.2" means up to date)
  --corrupt            serve a package body that differs from the one hashed in latest.json
                       (env GALVATIA_UPDATE_CORRUPT=1)
  --hash-case upper    write the hashes in upper-case hex (env GALVATIA_UPDATE_HASH_CASE; default lower)
  --installer          also offer the .msi: latest.json gets "installerSha256" (env GALVATIA_UPDATE_INSTALLER=1)
  --package FILE       serve FILE as the zip package instead of one built at start (env GALVATIA_UPDATE_PACKAGE)
  --token-lifetime S   account session lifetime in seconds, "expiresIn" (env GALVATIA_TOKEN_LIFETIME, 3600)
  --port / --host      default 443 on 127.0.0.1
  --tls-dir DIR        server.crt and server.key (default $GALVATIA_STUBS/tls)

Update server:
  GET /updates/latest.json (also /latest.json)  {"version": "X.Y.Z", "sha256": "<64 hex of the zip>"
                        [, "installerSha256": "<64 hex of the msi>"]}, every value a string.
  GET /downloads/Pulse1993-X.Y.Z-Windows-x64.zip   the package (a real zip built at start under
                        $GALVATIA_STUBS/updates/downloads/); with --installer also Pulse1993-X.Y.Z-x64.msi
                        (a placeholder file, not a real MSI). Other names: 404.
Account API: POST /api/account/cli/<action>, Content-Type application/json, JSON object body. Errors
  are an HTTP 4xx with {"error": "<text for the user>"}; replies the dialog reads: user, expiresIn,
  token, displayName, photoURL, photoData, pro, notice.
  signup  {email, pass}: new user (valid e-mail, not taken, password of 6+ characters), signed in.
  login   {email, pass}: checks the password (401 on a wrong one or an unknown e-mail), signed in.
  logout  {token?}: ends that session; {"notice"} only, so the dialog signs out.
  reset   {email, password (the new one), token?}: with a live token of that user the password
          changes at once (all its sessions end); otherwise, as a real service would, a confirmation
          mail is "sent" (written to account-mail.log) and the new password applies only when its link
          GET /api/account/confirm-reset?code=... is opened. Same notice whether or not the user exists.
  profile {token, displayName, photoURL (empty or https), password (ignored)}: updates the profile.
          A photoURL on this server (/static/<name>, e.g. https://studio-updates.example/static/avatar.png,
          a PNG made at start) is loaded and returned as base64 "photoData"; others cannot be fetched
          here (no outside network), so they are kept as a link without photoData.
  A token is "<header>.<payload>.<HMAC>" in base64url; the payload carries {"sub", "email", "plan":
  "free"|"pro", "iat", "exp", "jti"}. A session reply gives its remaining seconds as expiresIn.
  "pro" is false for everyone unless set through the admin route below.
Admin routes (not part of the real service; for tests):
  GET  /__admin/state                 release, users (no passwords), sessions, pending resets
  POST /__admin/pro      {"email", "pro": true|false}  sets the plan; the next login/profile reply shows it
  POST /__admin/release  {"version"?, "corrupt"?, "hashCase"?, "installer"?}  rebuilds the offer;
                         {"raw": "<text>"} instead serves that text as latest.json as it is (to test
                         the client's validation), until the next rebuild

State, under $GALVATIA_STUBS (default /tmp/galvatia-stubs), started afresh by each start and
rewritten after every change:
  updates.json           the offered release and how often each file was served
  accounts.json          users (e-mail, displayName, photoURL, pro, created), sessions, pending resets
  account-mail.log       the mails the service "sent" (reset confirmations), one JSON line each
  updates-requests.log   one JSON line per request: time, host, method, path, body (passwords masked), status, reply
  updates/downloads/     the packages served; updates/static/ the files served under /static/
"""
import argparse
import base64
import hashlib
import hmac
import io
import json
import os
import re
import secrets
import ssl
import struct
import sys
import threading
import time
import zipfile
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

from request_body import read_request_body

OWN_HOSTS = ("studio-updates.example", "updates.example", "localhost", "127.0.0.1")
VERSION_RE = re.compile(r"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$")
EMAIL_RE = re.compile(r"^[^@\s]+@[^@\s]+\.[^@\s]+$")

lock = threading.RLock()
options = None
stub_dir = None
secret = secrets.token_bytes(32)
release = {}
served = {}
users = {}        # e-mail (lower case) -> user
sessions = {}     # token -> {"email", "exp"}
resets = {}       # code -> {"email", "salt", "hash", "time"}


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%S", time.localtime())


def write_json(name, value):
    tmp = os.path.join(stub_dir, name + ".tmp")
    with open(tmp, "w", encoding="utf-8") as out:
        json.dump(value, out, indent=2, ensure_ascii=False)
    os.replace(tmp, os.path.join(stub_dir, name))


def append_line(name, value):
    with open(os.path.join(stub_dir, name), "a", encoding="utf-8") as out:
        out.write(json.dumps(value, ensure_ascii=False) + "\n")


def admin_state():
    return {
        "release": {k: v for k, v in release.items() if not k.startswith("_")},
        "served": served,
        "users": [{k: v for k, v in u.items() if k not in ("salt", "hash", "photoData")} for u in users.values()],
        "sessions": [{"email": s["email"], "expires": time.strftime("%Y-%m-%dT%H:%M:%S", time.localtime(s["exp"])),
                      "token": t[:16] + "..."} for t, s in sessions.items() if s["exp"] > time.time()],
        "pendingResets": [{"email": r["email"], "time": r["time"]} for r in resets.values()],
    }


def save():
    with lock:
        state = admin_state()
        write_json("updates.json", {"release": state["release"], "served": state["served"]})
        write_json("accounts.json", {"users": state["users"], "sessions": state["sessions"],
                                     "pendingResets": state["pendingResets"]})


# ---- releases

def sha256_hex(data):
    value = hashlib.sha256(data).hexdigest()
    return value.upper() if release.get("hashCase") == "upper" else value


def build_release(version, corrupt, hash_case, installer, package):
    if not VERSION_RE.match(version):
        raise ValueError("version must be X.Y.Z: " + version)
    folder = os.path.join(stub_dir, "updates", "downloads")
    os.makedirs(folder, exist_ok=True)
    release.clear()
    release.update({"version": version, "corrupt": bool(corrupt), "hashCase": hash_case, "installer": bool(installer)})
    zip_name = "Pulse1993-%s-Windows-x64.zip" % version
    if package:
        with open(package, "rb") as source:
            zip_bytes = source.read()
    else:
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
            stamp = (2025, 1, 1, 0, 0, 0)
            archive.writestr(zipfile.ZipInfo("Pulse1993/LEIA-ME.txt", stamp),
                             "Pulse 1993 %s - pacote de teste do servidor local de atualizações.\n" % version)
            archive.writestr(zipfile.ZipInfo("Pulse1993/version.txt", stamp), version + "\n")
        zip_bytes = buffer.getvalue()
    files = {zip_name: zip_bytes}
    latest = {"version": version, "sha256": sha256_hex(zip_bytes)}
    if installer:
        msi_name = "Pulse1993-%s-x64.msi" % version
        files[msi_name] = ("Pulse 1993 %s installer placeholder (stand-in, not a real MSI)\n" % version).encode() * 64
        latest["installerSha256"] = sha256_hex(files[msi_name])
    for name, data in files.items():
        with open(os.path.join(folder, name), "wb") as out:
            out.write(data)
    release["files"] = {name: {"size": len(data), "sha256": hashlib.sha256(data).hexdigest()} for name, data in files.items()}
    release["latest"] = latest
    release["_files"] = files
    release["_latest"] = json.dumps(latest).encode("utf-8")


def package_body(name):
    data = release["_files"].get(name)
    if data is None or not release["corrupt"]:
        return data
    spoiled = bytearray(data)
    for i in range(0, len(spoiled), 97):
        spoiled[i] ^= 0x5A
    return bytes(spoiled)


def avatar_png():
    # A 64x64 two-colour PNG made without any imaging library.
    width = height = 64
    rows = b""
    for y in range(height):
        row = b"\x00"
        for x in range(width):
            inside = (x - 32) ** 2 + (y - 26) ** 2 < 14 ** 2 or ((x - 32) ** 2 + (y - 64) ** 2 < 28 ** 2)
            row += bytes((0x68, 0xDF, 0xB8)) if inside else bytes((0x1E, 0x26, 0x30))
        rows += row

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


# ---- accounts

def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def password_hash(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt, 100000).hex()


def issue_token(user, exp):
    compact = (",", ":")
    header = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}, separators=compact).encode())
    payload = b64url(json.dumps({"sub": user["id"], "email": user["email"], "plan": "pro" if user["pro"] else "free",
                                 "iat": int(time.time()), "exp": int(exp), "jti": secrets.token_hex(8)},
                                separators=compact).encode())
    signature = b64url(hmac.new(secret, (header + "." + payload).encode(), hashlib.sha256).digest())
    token = header + "." + payload + "." + signature
    sessions[token] = {"email": user["email"].lower(), "exp": int(exp), "plan": "pro" if user["pro"] else "free"}
    return token


def token_user(token):
    if not isinstance(token, str) or token.count(".") != 2:
        return None, None
    head, payload, signature = token.split(".")
    expected = b64url(hmac.new(secret, (head + "." + payload).encode(), hashlib.sha256).digest())
    session = sessions.get(token)
    if not hmac.compare_digest(expected, signature) or session is None or session["exp"] <= time.time():
        return None, None
    return users.get(session["email"]), session


def end_sessions(email):
    for token in [t for t, s in sessions.items() if s["email"] == email.lower()]:
        del sessions[token]


def signed_in(user, token, notice=None):
    session = sessions[token]
    if session["plan"] != ("pro" if user["pro"] else "free"):
        del sessions[token]
        token = issue_token(user, session["exp"])
    reply = {"user": user["email"], "expiresIn": max(0, int(sessions[token]["exp"] - time.time())), "token": token,
             "displayName": user["displayName"], "photoURL": user["photoURL"], "pro": user["pro"]}
    if user.get("photoData"):
        reply["photoData"] = user["photoData"]
    if notice:
        reply["notice"] = notice
    return reply


def text_field(body, key):
    value = body.get(key)
    return value if isinstance(value, str) else ""


def account(action, body, host):
    if action == "signup":
        email = text_field(body, "email").strip()
        password = text_field(body, "pass")
        if not email:
            return 400, {"error": "Informe o e-mail."}
        if not EMAIL_RE.match(email):
            return 400, {"error": "E-mail inválido."}
        if email.lower() in users:
            return 409, {"error": "Este e-mail já tem uma conta. Entre ou redefina a senha."}
        if len(password) < 6:
            return 400, {"error": "A senha precisa de pelo menos 6 caracteres."}
        salt = secrets.token_bytes(16)
        user = {"id": secrets.token_hex(8), "email": email, "displayName": None, "photoURL": None, "pro": False,
                "created": now(), "salt": salt.hex(), "hash": password_hash(password, salt)}
        users[email.lower()] = user
        return 200, signed_in(user, issue_token(user, time.time() + options.token_lifetime), "Conta criada.")
    if action == "login":
        email = text_field(body, "email").strip()
        password = text_field(body, "pass")
        if not email:
            return 400, {"error": "Informe o e-mail."}
        if not password:
            return 400, {"error": "Informe a senha."}
        user = users.get(email.lower())
        if user is None or not hmac.compare_digest(user["hash"], password_hash(password, bytes.fromhex(user["salt"]))):
            return 401, {"error": "E-mail ou senha incorretos."}
        return 200, signed_in(user, issue_token(user, time.time() + options.token_lifetime))
    if action == "logout":
        token = body.get("token")
        if isinstance(token, str):
            sessions.pop(token, None)
        return 200, {"notice": "Sessão encerrada."}
    if action == "reset":
        email = text_field(body, "email").strip()
        password = text_field(body, "password")
        if not email:
            return 400, {"error": "Informe o e-mail."}
        if len(password) < 6:
            return 400, {"error": "A nova senha precisa de pelo menos 6 caracteres."}
        user, _ = token_user(body.get("token"))
        salt = secrets.token_bytes(16)
        if user is not None and user["email"].lower() == email.lower():
            user["salt"], user["hash"] = salt.hex(), password_hash(password, salt)
            end_sessions(email)
            return 200, {"notice": "Senha redefinida. Entre novamente com a nova senha."}
        target = users.get(email.lower())
        if target is not None:
            code = secrets.token_urlsafe(24)
            resets[code] = {"email": target["email"], "salt": salt.hex(), "hash": password_hash(password, salt), "time": now()}
            append_line("account-mail.log", {"time": now(), "to": target["email"], "subject": "Confirme a nova senha do Pulse 1993",
                                             "link": "https://%s/api/account/confirm-reset?code=%s" % (host or "studio-updates.example", code)})
        return 200, {"notice": "Se o e-mail tiver conta, enviamos um link para confirmar a nova senha."}
    if action == "profile":
        user, session = token_user(body.get("token"))
        if user is None:
            return 401, {"error": "Sessão expirada. Entre novamente."}
        name = text_field(body, "displayName").strip()
        photo = text_field(body, "photoURL").strip()
        if len(name) > 80:
            return 400, {"error": "O nome de exibição pode ter até 80 caracteres."}
        photo_data = None
        if photo:
            parts = urlsplit(photo)
            if parts.scheme != "https" or not parts.hostname:
                return 400, {"error": "A foto de perfil precisa de um link HTTPS."}
            if parts.hostname.lower() in OWN_HOSTS:
                path = parts.path
                local = os.path.join(stub_dir, "updates", "static", os.path.basename(path)) if path.startswith("/static/") else None
                data = open(local, "rb").read() if local and os.path.isfile(local) else None
                if data is None or not (data.startswith(b"\x89PNG") or data.startswith(b"\xff\xd8") or data.startswith(b"GIF8")):
                    return 400, {"error": "Não foi possível carregar a foto desse link."}
                photo_data = base64.b64encode(data).decode("ascii")
        user["displayName"] = name or None
        user["photoURL"] = photo or None
        user["photoData"] = photo_data
        token = [t for t, s in sessions.items() if s is session][0]
        return 200, signed_in(user, token, "Perfil atualizado.")
    return 404, {"error": "Ação desconhecida."}


def confirm_reset(query):
    code = (parse_qs(query).get("code") or [""])[0]
    pending = resets.pop(code, None)
    if pending is None:
        return 404, {"error": "Link inválido ou já usado."}
    user = users.get(pending["email"].lower())
    if user is None:
        return 404, {"error": "Conta não encontrada."}
    user["salt"], user["hash"] = pending["salt"], pending["hash"]
    end_sessions(user["email"])
    return 200, {"notice": "Senha redefinida. Entre com a nova senha."}


def admin(path, body):
    if path == "/__admin/pro":
        email = text_field(body, "email").strip().lower()
        if email not in users or not isinstance(body.get("pro"), bool):
            return 400, {"error": "need a known email and pro: true|false"}
        users[email]["pro"] = body["pro"]
        return 200, {"email": users[email]["email"], "pro": body["pro"]}
    if path == "/__admin/release":
        if isinstance(body.get("raw"), str):
            release["_latest"] = body["raw"].encode("utf-8")
            release["latest"] = {"raw": body["raw"]}
            return 200, release["latest"]
        try:
            build_release(str(body.get("version", release["version"])), body.get("corrupt", release["corrupt"]),
                          body.get("hashCase", release["hashCase"]), body.get("installer", release["installer"]),
                          options.package)
        except (ValueError, OSError) as error:
            return 400, {"error": str(error)}
        return 200, release["latest"]
    return 404, {"error": "not found"}


def masked(body):
    if not isinstance(body, dict):
        return body
    return {k: ("<%d characters>" % len(v) if k in ("pass", "password") and isinstance(v, str) else v) for k, v in body.items()}


class Handler(BaseHTTPRequestHandler):
    server_version = "PulseUpdates-standin/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("updates %s\n" % (fmt % args))

    def reply(self, status, content, content_type, logged_body, logged_reply):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(content)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(content)
        append_line("updates-requests.log", {"time": now(), "host": self.headers.get("Host"), "method": self.command,
                                             "path": self.path, "body": logged_body, "status": status, "reply": logged_reply})

    def json_reply(self, status, value, logged_body=None):
        self.reply(status, json.dumps(value, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8",
                   logged_body, value)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        parts = urlsplit(self.path)
        path = parts.path
        with lock:
            if path in ("/updates/latest.json", "/latest.json"):
                served[path] = served.get(path, 0) + 1
                save()
                self.reply(200, release["_latest"], "application/json", None, release["latest"])
                return
            if path.startswith("/downloads/"):
                body = package_body(path[len("/downloads/"):])
                if body is None:
                    self.json_reply(404, {"error": "not found"})
                    return
                served[path] = served.get(path, 0) + 1
                save()
                self.reply(200, body, "application/octet-stream", None,
                           {"bytes": len(body), "sha256": hashlib.sha256(body).hexdigest(), "corrupt": release["corrupt"]})
                return
            if path.startswith("/static/"):
                local = os.path.join(stub_dir, "updates", "static", os.path.basename(path))
                if os.path.isfile(local):
                    data = open(local, "rb").read()
                    self.reply(200, data, "image/png" if data.startswith(b"\x89PNG") else "application/octet-stream",
                               None, {"bytes": len(data)})
                    return
            if path == "/api/account/confirm-reset":
                status, value = confirm_reset(parts.query)
                save()
                self.json_reply(status, value)
                return
            if path == "/__admin/state":
                self.json_reply(200, admin_state())
                return
        self.json_reply(404, {"error": "not found"})

    def do_POST(self):
        raw = read_request_body(self)
        path = urlsplit(self.path).path
        try:
            body = json.loads(raw.decode("utf-8")) if raw else None
        except ValueError:
            body = None
        with lock:
            if path.startswith("/__admin/"):
                status, value = admin(path, body if isinstance(body, dict) else {})
            elif path.startswith("/api/account/cli/"):
                action = path[len("/api/account/cli/"):]
                if not (self.headers.get("Content-Type") or "").lower().startswith("application/json"):
                    status, value = 415, {"error": "Envie JSON."}
                elif not isinstance(body, dict):
                    status, value = 400, {"error": "Pedido inválido."}
                else:
                    host = (self.headers.get("Host") or "").split(":")[0]
                    status, value = account(action, body, host)
            else:
                status, value = 404, {"error": "not found"}
            save()
        self.json_reply(status, value, masked(body) if body is not None else raw.decode("utf-8", "replace"))


class TlsServer(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, address, context):
        self.context = context
        ThreadingHTTPServer.__init__(self, address, Handler)

    def finish_request(self, request, client_address):
        # The handshake runs in the request's own thread, so a stalled client blocks nobody else.
        try:
            request = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as error:
            sys.stderr.write("updates TLS handshake from %s failed: %s\n" % (client_address[0], error))
            return
        ThreadingHTTPServer.finish_request(self, request, client_address)


def flag(name):
    return os.environ.get(name, "").lower() in ("1", "true", "yes")


def main():
    global options, stub_dir
    parser = argparse.ArgumentParser(description="Pulse 1993 update server and account API stand-in")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--offer", default=os.environ.get("GALVATIA_OFFER_VERSION", "0.15.10"))
    parser.add_argument("--corrupt", action="store_true", default=flag("GALVATIA_UPDATE_CORRUPT"))
    parser.add_argument("--hash-case", choices=("lower", "upper"), default=os.environ.get("GALVATIA_UPDATE_HASH_CASE", "lower"))
    parser.add_argument("--installer", action="store_true", default=flag("GALVATIA_UPDATE_INSTALLER"))
    parser.add_argument("--package", default=os.environ.get("GALVATIA_UPDATE_PACKAGE") or None)
    parser.add_argument("--token-lifetime", type=int, default=int(os.environ.get("GALVATIA_TOKEN_LIFETIME", "3600")))
    parser.add_argument("--tls-dir", default=None)
    options = parser.parse_args()
    stub_dir = os.environ.get("GALVATIA_STUBS") or "/tmp/galvatia-stubs"
    tls_dir = options.tls_dir or os.path.join(stub_dir, "tls")
    os.makedirs(os.path.join(stub_dir, "updates", "static"), exist_ok=True)
    for name in ("updates-requests.log", "account-mail.log"):
        open(os.path.join(stub_dir, name), "w").close()
    with open(os.path.join(stub_dir, "updates", "static", "avatar.png"), "wb") as out:
        out.write(avatar_png())
    try:
        build_release(options.offer, options.corrupt, options.hash_case, options.installer, options.package)
    except (ValueError, OSError) as error:
        sys.exit("updates: " + str(error))
    save()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(tls_dir, "server.crt"), os.path.join(tls_dir, "server.key"))
    server = TlsServer((options.host, options.port), context)
    sys.stderr.write("updates stand-in on https://%s:%d offering %s%s, state in %s\n"
                     % (options.host, options.port, options.offer, " (corrupt body)" if options.corrupt else "", stub_dir))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
