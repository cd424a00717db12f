#!/usr/bin/env python3
"""Stand-in for Google's sign-in (POST /token) and Drive v3 servers, for tries and tests on this
machine only. It serves, on 127.0.0.1, just the calls that GoogleDrive and Restore make: folder
creation, listing by query with pages, PATCH of appProperties or trashed, download with alt=media
and resumable upload. Files are kept in memory while it runs.
Usage: python3 stubs/drive.py [PORT]; the program reaches it through RESTART_GOOGLE_URL."""
import datetime, hashlib, json, os, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "restart-google.json")) as f:
    CLIENT = json.load(f)["installed"]
TERM = re.compile(r"trashed=false|'([^']*)' in parents|mimeType='([^']*)'"
                  r"|appProperties has \{ key='([^']*)' and value='([^']*)' \}")
lock = threading.Lock()
access, refresh, files, sessions = set(), set(), {}, {}


def parse(q):
    """Turns a Drive query of terms joined by ' and ' into tests on a file; None if malformed."""
    tests, pos = [], 0
    while True:
        m = TERM.match(q, pos)
        if not m:
            return None
        parent, mime, key, value = m.groups()
        if m.group(0) == "trashed=false":
            tests.append(lambda f: not gone(f))
        elif parent is not None:
            tests.append(lambda f, p=parent: p in f["parents"])
        elif mime is not None:
            tests.append(lambda f, t=mime: f["mimeType"] == t)
        else:
            tests.append(lambda f, k=key, v=value: f["appProperties"].get(k) == v)
        pos = m.end()
        if pos == len(q):
            return tests
        if not q.startswith(" and ", pos):
            return None
        pos += 5


def gone(f):
    """A file is in the bin when it or a folder above it was trashed."""
    return f["trashed"] or any(gone(files[p]) for p in f["parents"] if p in files)


def metadata(f):
    out = {k: f[k] for k in ("id", "name", "mimeType", "parents", "createdTime", "appProperties")}
    if f["data"] is not None:
        out.update(size=str(len(f["data"])), md5Checksum=hashlib.md5(f["data"]).hexdigest())
    return out


def create(meta, data):
    with lock:
        fid = secrets.token_hex(12)
        now = datetime.datetime.now(datetime.timezone.utc)
        files[fid] = {"id": fid, "name": meta.get("name", ""), "parents": list(meta.get("parents") or []),
                      "mimeType": meta.get("mimeType", "application/octet-stream"), "trashed": False,
                      "appProperties": dict(meta.get("appProperties") or {}), "data": data, "seq": len(files),
                      "createdTime": now.isoformat(timespec="milliseconds").replace("+00:00", "Z")}
        return files[fid]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b"", kind="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if self.command == "POST" and url.path == "/token":
            return self.token({k: v[0] for k, v in parse_qs(self.body().decode()).items()})
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[7:] not in access:
            self.body()
            return self.answer(401, {"error": "unauthenticated"})
        parts = url.path.split("/")
        if url.path == "/drive/v3/files" and self.command == "POST":
            return self.answer(200, {"id": create(json.loads(self.body() or b"{}"), None)["id"]})
        if url.path == "/drive/v3/files" and self.command == "GET":
            return self.listing(query)
        if url.path.startswith("/drive/v3/files/") and len(parts) == 5:
            f = files.get(parts[4])
            if f is None:
                self.body()
                return self.answer(404, {"error": "notFound"})
            if self.command == "PATCH":
                change = json.loads(self.body() or b"{}")
                with lock:
                    f["appProperties"].update(change.get("appProperties") or {})
                    if "trashed" in change:
                        f["trashed"] = bool(change["trashed"])
                return self.answer(200, {"id": f["id"]})
            if self.command == "GET" and query.get("alt") == "media" and f["data"] is not None:
                return self.answer(200, f["data"], "application/octet-stream")
            return self.answer(200, metadata(f))
        if url.path == "/upload/drive/v3/files" and query.get("uploadType") == "resumable":
            if self.command == "POST":
                session = secrets.token_hex(12)
                sessions[session] = json.loads(self.body() or b"{}")
                where = "http://%s/upload/drive/v3/files?uploadType=resumable&upload_id=%s" % (self.headers["Host"], session)
                return self.answer(200, headers=[("Location", where)])
            if self.command == "PUT" and query.get("upload_id") in sessions:
                f = metadata(create(sessions.pop(query["upload_id"]), self.body()))
                return self.answer(200, {k: f[k] for k in ("id", "size", "md5Checksum")})
        self.body()
        return self.answer(404, {"error": "notFound"})

    def token(self, form):
        if form.get("client_id") != CLIENT["client_id"] or form.get("client_secret") != CLIENT["client_secret"]:
            return self.answer(401, {"error": "invalid_client"})
        grant, reply = form.get("grant_type"), {"access_token": secrets.token_urlsafe(24), "expires_in": 3599, "token_type": "Bearer"}
        if grant == "authorization_code" and form.get("code"):
            reply["refresh_token"] = secrets.token_urlsafe(32)
            refresh.add(reply["refresh_token"])
        elif grant != "refresh_token" or form.get("refresh_token") not in refresh:
            return self.answer(400, {"error": "invalid_grant"})
        access.add(reply["access_token"])
        return self.answer(200, reply)

    def listing(self, query):
        tests = parse(query.get("q", "trashed=false"))
        if tests is None or query.get("orderBy", "createdTime desc") != "createdTime desc":
            return self.answer(400, {"error": "invalidQuery"})
        found = sorted((f for f in list(files.values()) if all(t(f) for t in tests)), key=lambda f: -f["seq"])
        start, size = int(query.get("pageToken") or 0), int(query.get("pageSize") or 100)
        page = {"files": [metadata(f) for f in found[start:start + size]]}
        if start + size < len(found):
            page["nextPageToken"] = str(start + size)
        return self.answer(200, page)

    do_GET = do_POST = do_PUT = do_PATCH = route

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8770), Handler).serve_forever()
