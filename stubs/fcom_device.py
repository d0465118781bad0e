#!/usr/bin/env python3
"""Stand-in for the F-COM device, a host these machines lack.

It answers the serial protocol of src/SerialComm/SerialCommunication.cs (COBS frames ending
with 0x00, CRC-8 checked packets) on a pseudo-terminal in raw mode, linked to a port name that
the program lists (--port). Its flash is sparse and lives only as long as the process.
"""
import argparse
import os
import pty
import signal
import sys
import time
import tty

CMD_GET_VERSION = 0x00
CMD_READ_MEMORY = 0x01
CMD_WRITE_MEMORY = 0x02
CMD_PERFORM_OPERATION = 0x03
CMD_GET_EVENT_LOG_INFO = 0x04
CMD_SET_DATETIME = 0x05
CMD_READ_REAL_TIME_STATUS = 0x06

OPER_START_PROG = 0x01
OPER_REBOOT = 0x04

WRITE_RESULT_OK = 0x00
WRITE_RESULT_SESSION_CLOSED = 0xFF
WRITE_RESULT_CRC_ERROR = 0xFE

OPER_RESULT_OK = 0x00
OPER_RESULT_INVALID_PIN = 0xFF
OPER_RESULT_SESSION_OPEN = 0xFE
OPER_RESULT_NOT_SUPPORTED = 0xFC


def crc8(data):
    """CRC-8, polynomial 0x07, initial value 0, not reflected, no final XOR."""
    crc = 0
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = ((crc << 1) ^ 0x07) & 0xFF if crc & 0x80 else (crc << 1) & 0xFF
    return crc


def cobs_encode(data):
    """Encodes data and appends the 0x00 frame delimiter."""
    out = bytearray()
    group = bytearray()
    for byte in data:
        if byte == 0:
            out += bytes([len(group) + 1]) + group
            group = bytearray()
        else:
            group.append(byte)
            if len(group) == 254:
                out += b"\xff" + group
                group = bytearray()
    out += bytes([len(group) + 1]) + group
    return bytes(out) + b"\x00"


def cobs_decode(frame):
    """Decodes a frame without its delimiter; None when a code runs past the frame."""
    out = bytearray()
    i = 0
    while i < len(frame):
        code = frame[i]
        if code == 0 or i + code > len(frame):
            return None
        out += frame[i + 1:i + code]
        i += code
        if code != 0xFF and i < len(frame):
            out.append(0)
    return bytes(out)


def packet(*fields):
    """Joins the fields of a reply and appends their CRC-8."""
    body = b"".join(bytes(f) for f in fields)
    return body + bytes([crc8(body)])


def version(text):
    parts = bytes(int(p) for p in text.split("."))
    if len(parts) != 4:
        raise argparse.ArgumentTypeError("a version has four numbers: a.b.c.d")
    return parts


class Device:
    def __init__(self, args):
        self.signature = args.signature.encode("ascii")[:10].ljust(10, b" ")
        self.version = args.version
        self.boot = args.boot
        self.pin = args.pin.encode("ascii")
        self.flash = {}
        self.session = False
        self.events = []
        self.clock, self.clock_set_at = 0, time.monotonic()

    def handle(self, req):
        """Returns (reply, log line) for a decoded request, or (None, log line) to stay silent."""
        if len(req) < 3 or not 3 <= req[1] <= len(req) or req[req[1] - 1] != crc8(req[:req[1] - 1]):
            if len(req) >= 10 and req[0] == CMD_WRITE_MEMORY:
                return self.write_reply(WRITE_RESULT_CRC_ERROR), "WriteMemory -> CRC_ERROR (header)"
            return None, "request %s -> header CRC wrong, no reply" % req[:16].hex()
        cmd = req[0]
        layout = req[1] + int.from_bytes(req[2:4], "little") + 1 if cmd == CMD_WRITE_MEMORY else req[1]
        if len(req) != layout:
            return None, "request %s -> %d bytes, its layout says %d, no reply" % (req[:16].hex(), len(req), layout)
        if cmd == CMD_GET_VERSION:
            return (packet([0xFF, 21], self.signature, self.version, self.boot),
                    "GetVersion -> %s %s" % (self.signature.decode(), ".".join(map(str, self.version))))
        if cmd == CMD_READ_MEMORY and req[1] == 9:
            count, address = int.from_bytes(req[2:4], "little"), int.from_bytes(req[4:8], "little")
            data = bytes(self.flash.get(address + i, 0xFF) for i in range(count))
            return (packet([0xFE, 9], req[2:8]) + packet(data),
                    "ReadMemory 0x%08X %d -> OK" % (address, count))
        if cmd == CMD_WRITE_MEMORY and req[1] == 9:
            return self.write_memory(req)
        if cmd == CMD_PERFORM_OPERATION and req[1] == 10:
            return self.perform_operation(req[2], req[3:9])
        if cmd == CMD_GET_EVENT_LOG_INFO:
            count = len(self.events)
            return (packet([0xFB, 15], *(n.to_bytes(4, "little") for n in (count, min(count, 1), count))),
                    "GetEventLogInfo -> %d records" % count)
        if cmd == CMD_SET_DATETIME and req[1] == 7:
            self.clock, self.clock_set_at = int.from_bytes(req[2:6], "little"), time.monotonic()
            self.events.append("clock set")
            return packet([0xFA, 4, 0x00]), "SetDateTime %d -> OK" % self.clock
        if cmd == CMD_READ_REAL_TIME_STATUS:
            now = self.clock + int(time.monotonic() - self.clock_set_at)
            status = (now & 0xFFFFFFFF).to_bytes(4, "little") + bytes([self.session])
            return (packet([0xF9, 5], len(status).to_bytes(2, "little")) + packet(status),
                    "ReadRealTimeStatus -> clock %d, session %s" % (now, "open" if self.session else "closed"))
        return None, "command 0x%02X -> unknown, no reply" % cmd

    def write_reply(self, result):
        return packet([0xFD, 4, result])

    def write_memory(self, req):
        count, address = int.from_bytes(req[2:4], "little"), int.from_bytes(req[4:8], "little")
        data = req[9:9 + count]
        line = "WriteMemory 0x%08X %d -> " % (address, count)
        if req[9 + count] != crc8(data):
            return self.write_reply(WRITE_RESULT_CRC_ERROR), line + "CRC_ERROR"
        if not self.session:
            return self.write_reply(WRITE_RESULT_SESSION_CLOSED), line + "SESSION_CLOSED"
        for i, byte in enumerate(data):
            self.flash[address + i] = byte
        return self.write_reply(WRITE_RESULT_OK), line + "OK"

    def perform_operation(self, operation, pin):
        if pin != self.pin:
            result, text = OPER_RESULT_INVALID_PIN, "INVALID_PIN"
        elif operation == OPER_START_PROG and self.session:
            result, text = OPER_RESULT_SESSION_OPEN, "SUCCESS_ALREADY (session open)"
        elif operation == OPER_START_PROG:
            self.session = True
            self.events.append("installer session opened")
            result, text = OPER_RESULT_OK, "SUCCESS (session opened)"
        elif operation == OPER_REBOOT:
            self.session = False
            self.events.append("restart")
            result, text = OPER_RESULT_OK, "SUCCESS (restarted, session closed)"
        else:
            result, text = OPER_RESULT_NOT_SUPPORTED, "NOT_SUPPORTED"
        return packet([0xFC, 4, result]), "PerformOperation %d -> %s" % (operation, text)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", default="/dev/ttyUSB0", help="link to the pty (default /dev/ttyUSB0)")
    parser.add_argument("--signature", default="F-COM APPL")
    parser.add_argument("--version", type=version, default=version("1.0.0.0"))
    parser.add_argument("--boot", type=version, default=version("1.0.0.0"))
    parser.add_argument("--pin", default="000000", help="installer PIN (default 000000)")
    args = parser.parse_args()
    device = Device(args)

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.islink(args.port):
        os.unlink(args.port)
    os.symlink(os.ttyname(slave), args.port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("F-COM device stand-in on %s (%s)" % (args.port, os.ttyname(slave)), flush=True)
    try:
        frame = bytearray()
        while True:
            for byte in os.read(master, 4096):
                if byte != 0:
                    frame.append(byte)
                    continue
                req = cobs_decode(bytes(frame))
                frame = bytearray()
                reply, line = device.handle(req) if req else (None, "undecodable frame, no reply")
                print(line, flush=True)
                if reply:
                    os.write(master, cobs_encode(reply))
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(args.port)


if __name__ == "__main__":
    main()
