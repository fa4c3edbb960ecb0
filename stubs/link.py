"""Transport of the device stand-ins, not a stand-in itself: a pseudo-terminal (the line of a
serial device) or a TCP listener on 127.0.0.1. serve() prints "READY <pty path>" or
"READY <port>" once the device can be reached, then runs the handler for each connection
until the process is stopped."""
import argparse, os, pty, socket, sys, threading, tty


def arguments(description):
    parser = argparse.ArgumentParser(description=description)
    where = parser.add_mutually_exclusive_group(required=True)
    where.add_argument("--pty", action="store_true", help="serve on a new pseudo-terminal (a serial device)")
    where.add_argument("--tcp", type=int, metavar="PORT", help="listen on 127.0.0.1:PORT (0 picks a free port)")
    parser.add_argument("--log", metavar="FILE", help="append what the device receives to FILE")
    return parser


class Line:
    """One connection: read_byte() gives the next byte (None when the other side closed), write() sends."""

    def __init__(self, read, write):
        self._read, self.write = read, write

    def read_byte(self):
        data = self._read(1)
        return data[0] if data else None


def serve(args, handler):
    if args.pty:
        master, slave = pty.openpty()
        tty.setraw(slave)  # no echo, no line editing: the bytes pass as they are
        print("READY " + os.ttyname(slave), flush=True)
        handler(Line(lambda n: os.read(master, n), lambda data: os.write(master, data)))  # slave stays open: no EOF
        return
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", args.tcp))
    server.listen()
    print("READY %d" % server.getsockname()[1], flush=True)
    while True:
        client, _ = server.accept()
        threading.Thread(target=_run, args=(handler, client), daemon=True).start()


def _run(handler, client):
    with client:
        try:
            handler(Line(client.recv, client.sendall))
        except (ConnectionError, OSError):
            pass


def log(args, text):
    if args.log:
        with open(args.log, "a", encoding="utf-8") as f:
            f.write(text + "\n")
