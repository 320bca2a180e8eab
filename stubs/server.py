#!/usr/bin/env python3
"""Stand-in for the official ALVONIX AES authenticity server, HTTPS on localhost.

Issues challenges to the boards registered in boards.json, checks their AES-128-CMAC answers and returns
receipts signed with receipt-key.pem, whose public half is src/receipt-public-key.json.
Usage: server.py --port 8443 --cert tls.pem --key tls.key [--mode staging|production]"""
import argparse, base64, hashlib, http.server, json, os, secrets, ssl, threading, time
from cryptography.hazmat.primitives import cmac, hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding
from cryptography.hazmat.primitives.ciphers import algorithms

HERE = os.path.dirname(os.path.abspath(__file__))
PREFIX = "/api/aes-auth/"
HEX = set("0123456789abcdefABCDEF")


class Denied(Exception):
    def __init__(self, code, status=403):
        super().__init__(code)
        self.code, self.status = code, status


def hex_field(body, name, length):
    value = body.get(name)
    if not isinstance(value, str) or len(value) != length or not set(value) <= HEX:
        raise Denied("request_denied", 400)
    return value


class Authority:
    def __init__(self, mode):
        self.mode = mode
        with open(os.path.join(HERE, "boards.json"), encoding="utf-8") as f:
            self.boards = {b["dna"].upper(): b for b in json.load(f)}
        with open(os.path.join(HERE, "receipt-key.pem"), "rb") as f:
            self.key = serialization.load_pem_private_key(f.read(), None)
        self.challenges, self.receipts, self.lock = {}, {}, threading.Lock()

    def challenge(self, body):
        dna, release = hex_field(body, "dna", 24), hex_field(body, "release", 64)
        session = hex_field(body, "session", 64)
        if body.get("role") != "RX":
            raise Denied("request_denied", 400)
        board = self.boards.get(dna.upper())
        if board is None or board["release"].lower() != release.lower():
            raise Denied("unregistered_or_unauthorized")
        if board.get("revoked"):
            raise Denied("device_revoked")
        challenge = {"protocol": 2, "id": secrets.token_hex(16), "nonce": secrets.token_hex(32),
                     "binding": hashlib.sha256(bytes.fromhex(session)).hexdigest(), "mode": self.mode,
                     "expires": int(time.time()) + 120}
        with self.lock:
            self.challenges[challenge["id"]] = dict(challenge, dna=dna, release=release, session=session, key=board["key"])
        return challenge

    def verify(self, body):
        id, session, response = hex_field(body, "id", 32), hex_field(body, "session", 64), hex_field(body, "response", 32)
        with self.lock:
            issued = self.challenges.pop(id.lower(), None)
        if issued is None or issued["expires"] <= time.time() or issued["session"] != session:
            raise Denied("challenge_unavailable", 409)
        mac = cmac.CMAC(algorithms.AES(bytes.fromhex(issued["key"])))
        mac.update(bytes.fromhex(issued["id"] + issued["nonce"] + issued["binding"]))
        if mac.finalize().hex() != response.lower():
            raise Denied("response_invalid")
        now = int(time.time())
        receipt = {"purpose": "alvonix-aes-authenticity", "protocol": 2, "dna": issued["dna"], "role": "RX",
                   "release": issued["release"], "challenge": issued["id"], "binding": issued["binding"],
                   "receipt_id": secrets.token_hex(16), "iat": now, "exp": now + 600, "mode": self.mode,
                   "status": "verified" if self.mode == "production" else "staging_valid"}
        payload = json.dumps(receipt).encode()
        with self.lock:
            self.receipts[receipt["receipt_id"]] = payload
        signature = self.key.sign(payload, padding.PKCS1v15(), hashes.SHA256())
        return {"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, status, body):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        receipt = self.server.authority.receipts.get(self.path[len(PREFIX + "receipt/"):]) if self.path.startswith(PREFIX + "receipt/") else None
        if receipt:
            self.send(200, receipt)
        else:
            self.send(404, {"code": "not_found"})

    def do_POST(self):
        action = {PREFIX + "challenge": self.server.authority.challenge, PREFIX + "verify": self.server.authority.verify}.get(self.path)
        if action is None:
            return self.send(404, {"code": "not_found"})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            if not isinstance(body, dict):
                raise Denied("request_denied", 400)
            self.send(200, action(body))
        except Denied as denied:
            self.send(denied.status, {"code": denied.code})
        except ValueError:
            self.send(400, {"code": "request_denied"})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--mode", choices=["staging", "production"], default="staging")
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    args = parser.parse_args()
    server = http.server.ThreadingHTTPServer(("localhost", args.port), Handler)
    server.authority = Authority(args.mode)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving", args.mode, "on https://localhost:%d/" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
