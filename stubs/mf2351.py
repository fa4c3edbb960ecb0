#!/usr/bin/env python3
"""Stand-in for the Armenian cash register "Partner MF-2351" (driver TerminalMF2351), on TCP.
A request is the header D5 80 D4 B4 D5 84 00 02, the operation (1 settings, 2 login, 3 logout,
4 receipt, then 00), the length of the payload (2 bytes, high first) and the payload: JSON
encrypted with 3DES (ECB, PKCS7). Settings and login are encrypted with the first 24 bytes of
SHA-256 of the admin password, the rest with the session key the login answer gives. An
answer is 5 header bytes, the status (200 is OK; 2 bytes, high first), the payload length, two
reserved bytes and the encrypted JSON payload. A payload that does not decrypt with the key
gets status 101 (password) or 102 (session key); a receipt paid short of its total, 152.

    python3 stubs/mf2351.py --tcp 8888 --admin-password 1234 --log /tmp/mf2351.log
"""
import base64, hashlib, json, os
from cryptography.hazmat.primitives import padding
from cryptography.hazmat.primitives.ciphers import Cipher, modes
try:
    from cryptography.hazmat.decrepit.ciphers.algorithms import TripleDES
except ImportError:
    from cryptography.hazmat.primitives.ciphers.algorithms import TripleDES
import link

parser = link.arguments(__doc__)
parser.add_argument("--admin-password", default="1234")
args = parser.parse_args()
HEADER = bytes([0xD5, 0x80, 0xD4, 0xB4, 0xD5, 0x84, 0x00, 0x02])
PASS_KEY = hashlib.sha256(args.admin_password.encode("utf-8")).digest()[:24]


def crypt(data, key, encrypt):
    cipher = Cipher(TripleDES(key), modes.ECB())
    if encrypt:
        padder = padding.PKCS7(64).padder()
        worker = cipher.encryptor()
        return worker.update(padder.update(data) + padder.finalize()) + worker.finalize()
    worker, unpadder = cipher.decryptor(), padding.PKCS7(64).unpadder()
    return unpadder.update(worker.update(data) + worker.finalize()) + unpadder.finalize()


def reply(line, status, payload=None, key=None):
    body = crypt(json.dumps(payload).encode("utf-8"), key, True) if payload is not None else b""
    line.write(HEADER[:5] + status.to_bytes(2, "big") + len(body).to_bytes(2, "big") + b"\x00\x00" + body)


def session(line):
    session_key, receipts = None, 0
    while True:
        head = bytearray()
        while len(head) < 12:
            value = line.read_byte()
            if value is None:
                return
            head.append(value)
        operation, size = head[8], int.from_bytes(head[10:12], "big")
        payload = bytes(line.read_byte() for _ in range(size))
        if head[:8] != HEADER:
            reply(line, 400)
            continue
        key = PASS_KEY if operation in (1, 2) else session_key
        try:
            request = json.loads(crypt(payload, key, False))
        except (ValueError, TypeError):
            link.log(args, "%d\tundecryptable" % operation)
            reply(line, 101 if operation in (1, 2) else 102)
            continue
        link.log(args, "%d\t%s" % (operation, json.dumps(request, sort_keys=True)))
        if operation == 1:
            reply(line, 200, {"password": request.get("password") == args.admin_password, "departments": 19}, PASS_KEY)
        elif operation == 2:
            session_key = os.urandom(24)
            reply(line, 200, {"key": base64.b64encode(session_key).decode("ascii")}, PASS_KEY)
        elif operation == 3:
            session_key = None
        elif operation == 4:
            total = round(sum(float(item["totalPrice"]) for item in request["items"]), 2)
            if float(request["paidAmount"]) + float(request["paidAmountCard"]) + 0.005 < total:
                reply(line, 152)
                continue
            receipts += 1
            reply(line, 200, {"rseq": receipts, "total": total, "seq": request["seq"]}, session_key)
        else:
            reply(line, 404)


link.serve(args, session)
