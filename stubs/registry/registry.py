#!/usr/bin/env python3
# Stand-in for the form registry / pattern manager server (rpc.php) that the PreProcessor talks to
# (PatternManagerRegistryImpl). Serves on loopback:
#   registerprintprocessor  records the print processor's version
#   allocate                hands out pattern ids from a persisted counter: "pattern:<id>|<id>\nsize:<pages>\nkey:<key>"
#   listapps / fetchapp     form packages from the forms folder, named <appid>-<version>.xml (304 when not newer)
#   uploadmultioverlaydata  stores the uploaded overlay data of allocated pattern ids in data/overlays/<pattern id>;
#                           refuses (409, X-LANTARIA-paper-desc) a pattern id it never allocated
#   fetchlicense            always refuses: licences are never handed out
#   /export?app=<app>       HttpExportAgent's upload: asks for basic auth, refuses an empty user name, and
#                           stores the file under data/exports/<app>/ with its x-lantaria headers in <file>.headers
# All over https (TLS 1.2 and newer, as the service asks for TLS 1.2), with a self-signed certificate for 127.0.0.1,
# made with openssl where it is missing: registry.pem beside this file (key and certificate), which Mono trusts after
# `cert-sync --user stubs/registry/registry.pem`.
# Usage: registry.py [--port 18080] [--data DIR] [--forms DIR]
import argparse, base64, email.parser, email.utils, glob, json, os, re, ssl, subprocess, tempfile, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
lock = threading.Lock()


def forms(folder):
    """appid -> (version, path) of the newest package of each form."""
    found = {}
    for path in glob.glob(os.path.join(folder, "*.xml")):
        m = re.match(r"(.+)-(\d+)\.xml$", os.path.basename(path))
        if m and int(m.group(2)) > found.get(m.group(1), (0, None))[0]:
            found[m.group(1)] = (int(m.group(2)), path)
    return found


def next_ids(data, count, pages):
    """Takes count pattern ids of pages pages each from the counter kept in data/counter."""
    with lock:
        counter = os.path.join(data, "counter")
        start = int(open(counter).read()) if os.path.exists(counter) else 1
        with open(counter, "w") as f:
            f.write(str(start + count * pages))
    return ["21.1971.9.%d" % (start + i * pages) for i in range(count)]


def certificate():
    """registry.pem beside this file; made once (a stand-in started at the same time keeps the first one made). Its subject
    is its own: Mono's store files a certificate by its subject's hash, and cert-sync drops both of two that share one."""
    pem = os.path.join(HERE, "registry.pem")
    if not os.path.exists(pem):
        made = subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                               "-subj", "/CN=127.0.0.1/OU=registry stand-in " + os.urandom(8).hex(),
                               "-addext", "subjectAltName=IP:127.0.0.1", "-keyout", "/dev/stdout", "-out", "/dev/stdout"],
                              check=True, capture_output=True).stdout
        with tempfile.NamedTemporaryFile(dir=HERE) as f:
            f.write(made)
            f.flush()
            try:
                os.link(f.name, pem)
            except FileExistsError:
                pass
    return pem


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body=b"", headers=None):
        self.send_response(code)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def parts(self):
        """The files of a multipart/form-data upload: (name, bytes)."""
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        message = email.parser.BytesParser().parsebytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
        return [(os.path.basename(part.get_filename()), part.get_payload(decode=True))
                for part in message.get_payload() if part.get_filename()]

    def export(self, q):
        files = self.parts()
        auth = self.headers.get("Authorization", "")
        user = base64.b64decode(auth[6:]).decode().split(":")[0] if auth.startswith("Basic ") else ""
        if not user:
            return self.answer(401, b"unauthorised", {"WWW-Authenticate": 'Basic realm="registry"'})
        folder = os.path.join(self.server.data, "exports", os.path.basename(q.get("app", "")))
        os.makedirs(folder, exist_ok=True)
        headers = {k.lower(): v for k, v in self.headers.items() if k.lower().startswith("x-lantaria")}
        headers["user"] = user
        for name, content in files:
            with open(os.path.join(folder, name), "wb") as f:
                f.write(content)
            with open(os.path.join(folder, name + ".headers"), "w") as f:
                json.dump(headers, f)
        self.answer(200, b"OK")

    def do_GET(self):
        self.handle_action()

    def do_POST(self):
        self.handle_action()

    def handle_action(self):
        q = {k: v[0] for k, v in parse_qs(urlparse(self.path).query).items()}
        if urlparse(self.path).path == "/export":
            return self.export(q)
        action = q.get("action", "")
        data, folder = self.server.data, self.server.forms
        if action == "registerprintprocessor":
            with open(os.path.join(data, "printprocessors"), "a") as f:
                f.write("%s %s\n" % (self.client_address[0], q.get("version", "")))
            self.answer(200, b"OK")
        elif action == "allocate":
            length = int(self.headers.get("Content-Length") or 0)
            labels = parse_qs(self.rfile.read(length).decode()).get("label[]", [])
            version = forms(folder).get(q.get("appid"), (0, None))[0]
            if version and int(q.get("appVersion", version)) < version:
                return self.answer(412, b"application outdated")
            pages = int(q.get("pages", 1))
            ids = next_ids(data, max(int(q.get("copies", 1)), 1), pages)
            with open(os.path.join(data, "allocations"), "a") as f:
                f.write(json.dumps({"appid": q.get("appid"), "host": q.get("host"), "labels": labels, "ids": ids}) + "\n")
            body = "pattern:%s\nsize:%d\nkey:%s" % ("|".join(ids), pages, ids[0].replace(".", ""))
            self.answer(200, body.encode())
        elif action == "listapps":
            self.answer(200, "\n".join(sorted(forms(folder))).encode())
        elif action == "fetchapp":
            version, path = forms(folder).get(q.get("appid"), (0, None))
            if path is None:
                return self.answer(404, b"no such application")
            if int(q.get("appVersion", 0)) >= version:
                return self.answer(304)
            modified = email.utils.formatdate(os.path.getmtime(path), usegmt=True)
            self.answer(200, open(path, "rb").read(), {"X-LANTARIA-filename": q["appid"] + ".dpp",
                        "X-LANTARIA-version": str(version), "X-LANTARIA-modified": modified})
        elif action == "uploadmultioverlaydata":
            files, allocated = self.parts(), set()
            if os.path.exists(os.path.join(data, "allocations")):
                for line in open(os.path.join(data, "allocations")):
                    allocated.update(json.loads(line)["ids"])
            unknown = [name for name, _ in files if name not in allocated]
            if unknown:
                return self.answer(409, b"not allocated", {"X-LANTARIA-paper-desc": "pattern %s was not allocated" % unknown[0]})
            os.makedirs(os.path.join(data, "overlays"), exist_ok=True)
            for name, content in files:
                with open(os.path.join(data, "overlays", name), "wb") as f:
                    f.write(content)
            self.answer(200, b"OK")
        elif action == "fetchlicense":
            self.answer(403, b"no licence")
        elif action == "":
            self.answer(200, b"registry")
        else:
            self.answer(400, b"unknown action")


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=18080)
    p.add_argument("--data", default=os.path.join(HERE, "data"))
    p.add_argument("--forms", default=os.path.join(HERE, "forms"))
    a = p.parse_args()
    os.makedirs(a.data, exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    context.load_cert_chain(certificate())
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    # the handshake runs in each request's thread, on its first read
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.data, server.forms = a.data, a.forms
    server.serve_forever()
