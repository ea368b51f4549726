#!/usr/bin/env python3
"""Stand-in for Valdavik's cloud servers, on this machine.

One HTTPS server on 127.0.0.1:443 answers for every host name the programs use (the start commands
point those names at 127.0.0.1). It answers from the data file it is given (data.json beside this
file by default) and keeps what it receives, one JSON object a line, in received.jsonl under its
state folder, where a person or a test can read it.

  python3 cloud.py [--data FILE] [--state DIR] [--port 443]

The state folder also holds its certificate (cert.pem), made with openssl on first start for all
the host names; the start commands make Mono trust it.
"""
import argparse, base64, hashlib, json, os, ssl, subprocess, threading, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HOSTS = ["uploads.example", "connect-api.valdavik.example", "connect-api.vendor.example",
         "clients.upload.example", "clients.upload.vendor.example"]


class Cloud:
    def __init__(self, data_path, state_dir):
        with open(data_path) as f:
            self.data = json.load(f)
        self.base = os.path.dirname(os.path.abspath(data_path))
        self.state_dir = state_dir
        self.lock = threading.Lock()
        self.accounts = dict(self.data.get("accounts", {}))

    def path_of(self, name):
        return name if os.path.isabs(name) else os.path.join(self.base, name)

    def record(self, entry):
        with self.lock, open(os.path.join(self.state_dir, "received.jsonl"), "a") as f:
            f.write(json.dumps(entry) + "\n")

    def updater_hash(self):
        """The upper-case hex SHA-256 of the Updater.exe inside the package served."""
        with zipfile.ZipFile(self.path_of(self.data["update"]["package"])) as package:
            return hashlib.sha256(package.read("Updater.exe")).hexdigest().upper()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        pass

    def send(self, status, body=b"", content_type="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def credentials(self):
        """The business ID and key of the Basic authorisation, or (None, None)."""
        header = self.headers.get("Authorization", "")
        if not header.startswith("Basic "):
            return None, None
        business, _, key = base64.b64decode(header[6:]).decode("utf-8", "replace").partition(":")
        return business, key

    def is_business(self):
        business, key = self.credentials()
        return business is not None and self.server.cloud.data["businesses"].get(business) == key

    def handle_request(self):
        cloud = self.server.cloud
        host = (self.headers.get("Host") or "").split(":")[0]
        url = urlsplit(self.path)
        parts = [p for p in url.path.split("/") if p]
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        try:
            body = json.loads(raw) if raw else None
        except ValueError:
            body = raw.decode("utf-8", "replace")
        cloud.record({"method": self.command, "host": host, "path": self.path, "user": self.credentials()[0],
                      "userAgent": self.headers.get("User-Agent"), "requestId": self.headers.get("X-Request-Id"),
                      "body": body})
        data = cloud.data

        if host == "uploads.example":
            if not self.is_business():
                return self.send(401, {"error": "unauthorized"})
            if self.command == "POST" and parts == ["v1", "upload"]:
                return self.send(202, {"status": "accepted"})
            if self.command == "GET" and len(parts) == 4 and parts[:2] == ["v1", "secret"]:
                password = data["secrets"].get(parts[2] + "/" + parts[3])
                return self.send(200, {"password": password}) if password is not None else self.send(404, {"error": "not found"})
            if self.command == "GET" and parts == ["v1", "appointments"]:
                query = parse_qs(url.query)
                start, end = query.get("from", [""])[0], query.get("to", [""])[0]
                held = [a for a in data["confirmedAppointments"] if start <= a["confirmedAt"][:10] <= end]
                return self.send(200, {"appointments": held})

        if host in ("connect-api.valdavik.example", "connect-api.vendor.example"):
            if self.command == "POST" and parts == ["logger", "v1", "log"]:
                return self.send(200, {"status": "ok"})
            if host == "connect-api.vendor.example" and len(parts) == 4 and parts[:2] == ["admin", "account"]:
                business, key = self.credentials()
                if key is None or key != data["secrets"].get("admin/api") or business not in data["businesses"]:
                    return self.send(401, {"error": "unauthorized"})
                name = parts[2] + "/" + parts[3]
                if self.command == "POST":
                    with cloud.lock:
                        cloud.accounts[name] = body
                    return self.send(200, body)
                account = cloud.accounts.get(name)
                return self.send(200, account) if account is not None else self.send(404, {"error": "not found"})

        if host in ("clients.upload.example", "clients.upload.vendor.example") and self.command in ("GET", "HEAD"):
            update = data["update"]
            if url.path in update.get("redirects", {}):
                return self.send(302, b"", "text/plain", [("Location", update["redirects"][url.path])])
            if url.path == "/stable/Upload_Client_Installer.msi":
                if self.headers.get("If-None-Match") == update["etag"]:
                    return self.send(304, b"", "text/plain", [("ETag", update["etag"])])
                with open(cloud.path_of(update["package"]), "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream", [("ETag", update["etag"])])
            if url.path == "/updater/stable/UpdaterHash.txt":
                return self.send(200, cloud.updater_hash().encode(), "text/plain")
            if url.path in update.get("files", {}):
                with open(cloud.path_of(update["files"][url.path]), "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")

        return self.send(404, {"error": "not found"})

    do_GET = do_POST = do_HEAD = handle_request


def certificate(state_dir):
    cert, key = os.path.join(state_dir, "cert.pem"), os.path.join(state_dir, "key.pem")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=" + HOSTS[0], "-keyout", key, "-out", cert,
                        "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                       check=True, capture_output=True)
    return cert, key


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--data", default=os.path.join(here, "data.json"))
    parser.add_argument("--state", default=os.environ.get("CLOUD_STATE_DIR", "/var/lib/valdavik-cloud"))
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    os.makedirs(args.state, exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*certificate(args.state))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.cloud = Cloud(args.data, args.state)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Cloud stand-in listening on https://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
