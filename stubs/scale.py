#!/usr/bin/env python3
"""Stand-in for the two serial scales of 005, on a pseudo-terminal. It answers each weight
request with the weight it is given (--weight, in kg):
  elicom  Elicom EVL: the request is AAh; the answer is the weight in grams as 6 BCD digits
          (3 bytes) and their XOR (00 12 34 26 for 1.234 kg)
  acs     SyneVik ACS-A: the request is LF CR; the answer is 22 characters that start with the
          weight in grams as 5 digits ("01234 kg ...")
--weight overload makes the scale answer what it shows out of range (FF FF FF / "-----").

    python3 stubs/scale.py --pty --model acs --weight 1.234
"""
import link

parser = link.arguments(__doc__)
parser.add_argument("--model", choices=["elicom", "acs"], required=True)
parser.add_argument("--weight", required=True, help="kg, or 'overload'")
args = parser.parse_args()
grams = None if args.weight == "overload" else round(float(args.weight) * 1000)


def answer_elicom():
    digits = bytes.fromhex("%06d" % grams) if grams is not None else b"\xff\xff\xff"
    return digits + bytes([digits[0] ^ digits[1] ^ digits[2]])


def answer_acs():
    text = ("%05d" % grams) if grams is not None else "-----"
    return (text + " kg ST,NET").ljust(20).encode("ascii") + b"\r\n"


def weigh(line):
    previous = None
    while True:
        value = line.read_byte()
        if value is None:
            return
        link.log(args, "%02X" % value)
        if args.model == "elicom" and value == 0xAA:
            line.write(answer_elicom())
        elif args.model == "acs" and previous == 0x0A and value == 0x0D:
            line.write(answer_acs())
        previous = value


link.serve(args, weigh)
