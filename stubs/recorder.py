#!/usr/bin/env python3
"""Stand-in for the devices that only take bytes: ESC/POS receipt printers and TSPL label
printers (on a serial port or on TCP port 9100), VFD/LED customer displays (serial) and the
ScreenAds app (TCP 127.0.0.1:4000). It answers nothing and appends every byte it receives,
as it arrives, to --out FILE.

    python3 stubs/recorder.py --tcp 9100 --out /tmp/printer.bin
    python3 stubs/recorder.py --pty --out /tmp/display.bin     (prints the pty to use as the port)
"""
import threading
import link

parser = link.arguments(__doc__)
parser.add_argument("--out", required=True, metavar="FILE", help="file the received bytes are appended to")
args = parser.parse_args()
lock = threading.Lock()


def record(line):
    while True:
        value = line.read_byte()
        if value is None:
            return
        with lock, open(args.out, "ab") as f:
            f.write(bytes([value]))


link.serve(args, record)
