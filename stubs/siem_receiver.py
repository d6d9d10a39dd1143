#!/usr/bin/env python3
"""Stand-in for a SIEM server (the maker's SIEM receiver cannot be had here).

Makes (or reuses, from --cert-dir) a self-signed certificate for 127.0.0.1 with openssl, prints its SPKI pin (the
base64 SHA-256 of its SubjectPublicKeyInfo) and serves HTTPS on 127.0.0.1 at the port given (0: a free one).
POST .../events answers 401 without a bearer token, 400 unless the body is JSON with "endpoint" and "records",
else 200 after appending the payload as one line to the --out file.
"""
import argparse, base64, hashlib, http.server, json, os, ssl, subprocess, tempfile


def certificate(cert_dir):
    cert, key = os.path.join(cert_dir, "cert.pem"), os.path.join(cert_dir, "key.pem")
    if not os.path.exists(cert):
        os.makedirs(cert_dir, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                        "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
    public_key = subprocess.run(["openssl", "x509", "-in", cert, "-pubkey", "-noout"],
                                check=True, capture_output=True).stdout
    spki = subprocess.run(["openssl", "pkey", "-pubin", "-outform", "der"], input=public_key,
                          check=True, capture_output=True).stdout
    return cert, key, base64.b64encode(hashlib.sha256(spki).digest()).decode()


class Receiver(http.server.BaseHTTPRequestHandler):
    out_file = None

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not self.path.rstrip("/").endswith("/events"):
            return self.answer(404, "no such resource")
        if not (self.headers.get("Authorization") or "").startswith("Bearer "):
            return self.answer(401, "a bearer token is required")
        try:
            payload = json.loads(body)
        except ValueError:
            payload = None
        if not isinstance(payload, dict) or "endpoint" not in payload or "records" not in payload:
            return self.answer(400, "the body must be JSON with endpoint and records")
        with open(self.out_file, "a") as out:
            out.write(json.dumps(payload) + "\n")
        self.answer(200, f"received {len(payload['records'])} records")

    def answer(self, status, text):
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(json.dumps({"status": text}).encode())


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--out", default="received.jsonl")
    parser.add_argument("--cert-dir", default=None)
    args = parser.parse_args()
    cert, key, pin = certificate(args.cert_dir or tempfile.mkdtemp(prefix="siem-receiver-"))
    Receiver.out_file = args.out
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Receiver)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"pin {pin}", flush=True)
    print(f"listening on 127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
