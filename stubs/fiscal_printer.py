#!/usr/bin/env python3
"""Stand-in for the fiscal printers of 005 that speak a framed command protocol, on a
pseudo-terminal (serial models) or on TCP (Ethernet models, port 3999 on the real ones):
  icl      Datecs "Status6": 01 LEN SEQ CMD DATA 05 BCC 03, LEN and CMD one byte; answer
           01 LEN SEQ CMD DATA 04 STATUS(6) 05 BCC 03 (DatecsFiscalBulgariaDP25Serial, IncoTexFiscalBulgaria)
  status8  Datecs "Status8": LEN and CMD as 4 digits, data fields ended by tabs, answers start
           with an error code, 8 status bytes (DatecsFiscalRomaniaDP25Serial/Ethernet,
           DatecsFiscalGeorgiaDP25, PortRU*_Serial, PostRU_Ethernet, PostRU100Ethernet)
  tremol   Tremol: 02 LEN NBL CMD DATA CS 0A, the answer has 6 status bytes after its data
           (TremolFiscalActivaGalaxy, TremolFiscalCubaK101)
It keeps what a printer keeps (the receipt open, its lines and payments, the totals of the day
by tax group, the closures, the last Z report, the shift) and answers every command from it.
A frame with a bad checksum gets NAK; a command the state does not allow sets "command not
allowed" in the status, an unknown one "invalid command"; --no-paper sets "out of paper".
--log FILE appends a line per command: "<cmd>\\t<data>".

    python3 stubs/fiscal_printer.py --protocol icl --pty --log /tmp/fiscal.log
    python3 stubs/fiscal_printer.py --protocol status8 --tcp 3999
"""
import datetime, re, threading
import link

parser = link.arguments(__doc__)
parser.add_argument("--protocol", choices=["icl", "status8", "tremol"], required=True)
parser.add_argument("--encoding", default="cp1251", help="code page of the texts (default cp1251)")
parser.add_argument("--no-paper", action="store_true", help="report that the paper is out")
args = parser.parse_args()
STATUS8 = args.protocol == "status8"
GROUPS = "АБВГДЕ"


class Printer:
    def __init__(self):
        self.fiscal = self.nonfiscal = self.shift = False
        self.due = self.paid = 0.0
        self.day = [0.0] * 8
        self.receipts = self.closures = 0
        self.last_z = datetime.datetime.now()
        self.lock = threading.Lock()

    def answer(self, cmd, data):
        """(answer text, status flags) for the command; flags: 'open' or 'invalid'."""
        fields = data.split("\t")
        ok = "0\t" if STATUS8 else ""
        if cmd in (74, 0x20, 57, 80, 84, 106):                     # status, options, sound, barcode, drawer
            return ok, None
        if cmd == 38:                                              # open non-fiscal receipt
            if self.fiscal or self.nonfiscal:
                return ok, "open"
            self.nonfiscal = True
            return ok + str(self.receipts + 1), None
        if cmd == 42:                                              # non-fiscal text
            return ok, None if self.nonfiscal or self.fiscal else "open"
        if cmd == 39:                                              # close non-fiscal receipt
            if not self.nonfiscal:
                return ok, "open"
            self.nonfiscal = False
            self.receipts += 1
            return ok + str(self.receipts), None
        if cmd == 48:                                              # open fiscal receipt (type 4: the shift)
            if STATUS8 and len(fields) > 3 and fields[3] == "4":
                self.shift = True
                return ok, None
            if self.fiscal or self.nonfiscal:
                return ok, "open"
            self.fiscal, self.shift, self.due, self.paid = True, True, 0.0, 0.0
            return ok + str(self.receipts + 1), None
        if cmd in (49, 53, 54, 56) and not self.fiscal:
            return ok, "open"
        if cmd == 49:                                              # sale of an item
            price, quantity, group = self.item(data, fields)
            self.due = round(self.due + price * quantity, 2)
            self.day[group] = round(self.day[group] + price * quantity, 2)
            return ok, None
        if cmd == 53:                                              # payment
            amounts = re.findall(r"-?\d+\.\d+", data)
            amount = float(amounts[-1]) if amounts else 0.0
            self.paid = round(self.paid + (amount if amount > 0 else self.due - self.paid), 2)
            rest = round(self.due - self.paid, 2)
            kind, value = ("D", rest) if rest > 0 else ("R", -rest)
            return ok + ("%s\t%.2f\t" % (kind, value) if STATUS8 else "%s%.2f" % (kind, value)), None
        if cmd == 54:
            return ok, None
        if cmd == 56:                                              # close fiscal receipt
            if self.paid + 0.005 < self.due:
                return ok, "open"
            self.fiscal = False
            self.receipts += 1
            return ok + ("%d\t" % self.receipts if STATUS8 else "%d,%d" % (self.receipts, self.receipts)), None
        if cmd == 69:                                              # daily report: X, or Z that closes the day
            if self.fiscal or self.nonfiscal:
                return ok, "open"
            z = data[:1] in ("0", "Z")
            totals = ["%.2f" % t for t in self.day[:8 if STATUS8 else 6]]
            if z:
                self.closures += 1
                self.day = [0.0] * 8
                self.last_z, self.shift = datetime.datetime.now(), False
            separator = "\t" if STATUS8 else ","
            return ok + separator.join([str(self.closures)] + totals) + ("\t" if STATUS8 else ""), None
        if cmd == 65:                                              # day totals by tax group
            return ok + "\t".join([str(self.closures)] + ["%.2f" % t for t in self.day]) + "\t", None
        if cmd == 77:                                              # is the shift open
            return ok + ("1" if self.shift else "0") + "\t", None
        if cmd == 86:                                              # date of the last Z report
            return ok + self.last_z.strftime("%d-%m-%y %H:%M:%S") + "\t", None
        return ok, "invalid"

    @staticmethod
    def item(data, fields):
        if STATUS8:
            group = int(fields[1]) - 1 if fields[1].isdigit() else 0
            return float(fields[2]), float(fields[3]), min(max(group, 0), 7)
        found = re.search(r"(.)?(-?\d+(?:\.\d+)?)\*(\d+(?:\.\d+)?)(?:,(-?\d+(?:\.\d+)?))?", data)
        if not found:
            return 0.0, 0.0, 0
        group = GROUPS.find(found.group(1) or "")
        percent = float(found.group(4) or 0)                       # ",percent": a surcharge, or a discount below 0
        return float(found.group(2)) * (1 + percent / 100), float(found.group(3)), max(group, 0)

    def status(self, flag):
        status = [0x80] * (8 if STATUS8 else 6)
        if flag == "invalid":
            status[0] |= 0x02 | 0x20
        if flag == "open":
            status[1] |= 0x02
        if args.no_paper:
            status[2] |= 0x01
        if self.fiscal:
            status[2] |= 0x08
        if self.nonfiscal:
            status[2] |= 0x20
        status[5] |= 0x08
        return bytes(status)


printer = Printer()


def digits(value):
    return bytes(0x30 + ((value >> shift) & 0xF) for shift in (12, 8, 4, 0))


def read(line, count):
    data = bytearray()
    while len(data) < count:
        value = line.read_byte()
        if value is None:
            raise EOFError
        data.append(value)
    return bytes(data)


def datecs(line):
    width = 4 if STATUS8 else 1
    while True:
        value = line.read_byte()
        if value is None:
            return
        if value != 0x01:
            continue
        length = read(line, width)
        size = (int("".join("%X" % (b - 0x30) for b in length), 16) if STATUS8 else length[0]) - 0x20
        rest = read(line, size - width)                            # SEQ CMD DATA 05
        bcc, end = read(line, 4), read(line, 1)
        if digits(sum(length + rest)) != bcc or rest[-1] != 0x05 or end != b"\x03":
            line.write(b"\x15")
            continue
        seq, cmd_bytes, data = rest[0], rest[1:1 + width], rest[1 + width:-1]
        cmd = int("".join("%X" % (b - 0x30) for b in cmd_bytes), 16) if STATUS8 else cmd_bytes[0]
        text = data.decode(args.encoding, "replace")
        link.log(args, "%d\t%s" % (cmd, text))
        with printer.lock:
            answer, flag = printer.answer(cmd, text)
            status = printer.status(flag)
        body = answer.encode(args.encoding, "replace")
        count = width + 1 + width + len(body) + 1 + len(status) + 1
        framed = (digits(count + 0x20) if STATUS8 else bytes([count + 0x20])) + bytes([seq]) + cmd_bytes + body + b"\x04" + status + b"\x05"
        line.write(b"\x16" + b"\x01" + framed + digits(sum(framed)) + b"\x03")   # SYN: the printer is working


def xor(data):
    value = 0
    for b in data:
        value ^= b
    return bytes([0x30 + (value >> 4), 0x30 + (value & 0xF)])


def tremol(line):
    while True:
        value = line.read_byte()
        if value is None:
            return
        if value != 0x02:
            continue
        length = read(line, 1)
        rest = read(line, length[0] - 0x20 - 1)                   # NBL CMD DATA
        cs, end = read(line, 2), read(line, 1)
        if xor(length + rest) != cs or end != b"\x0a":
            line.write(b"\x15")
            continue
        number, cmd, text = rest[0], rest[1], rest[2:].decode(args.encoding, "replace")
        link.log(args, "%d\t%s" % (cmd, text))
        with printer.lock:
            answer, flag = printer.answer(cmd, text)
            status = printer.status(flag)
        body = answer.encode(args.encoding, "replace") + status
        framed = bytes([0x23 + len(body), number, cmd]) + body
        line.write(b"\x0e" + b"\x02" + framed + xor(framed) + b"\x0a")    # 0Eh: the printer is working


def handle(line):
    try:
        (tremol if args.protocol == "tremol" else datecs)(line)
    except EOFError:
        pass


link.serve(args, handle)
