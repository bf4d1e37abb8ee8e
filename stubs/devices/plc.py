# 替身: 真实设备 三菱 PLC (MC 协议 3E 帧, 二进制) 的 TCP 应答, 供 src/briteDor/Devices/SuperMCProtocolPLC.cs 驱动对接
"""Mitsubishi PLC stand-in: MC protocol 3E binary frames on TCP 127.0.0.1:<port>, plus a line-based control port.

Start:
    python3 stubs/devices/plc.py --port 6731 --ctl-port 6732 [--wiring wiring.json]
(--port is the "port" attribute of the PLC entry in IoProviderConfig.xml.) Log lines go to stderr.

MC port (as the driver sends it): request = subheader 50 00, network no, PC no, IO no (LE, 03FF), station no,
data length (LE, bytes after this field), monitor timer (LE), command (LE: 0401 batch read, 1401 batch write),
subcommand (LE, 0000 = word units), head device number (3 bytes LE), device code, points (LE, words), [data words LE].
Answer = D0 00, the same network/PC/IO/station numbers, data length (LE), complete code (LE, 0 = ok), data words.
Error complete codes (followed by the 9 bytes network..subcommand of the request): C059 unknown command or
subcommand, C05C unknown device code, C061 data length not matching, C051 points outside 1..960.
Memory: bit devices (X Y M L F B) hold bits by device number; a word-unit access at head N covers bits
N..N+16k-1, bit N in the lowest bit of the first word. Word devices (D W R ZR) hold 16-bit words.
Device codes: X 9C, Y 9D, M 90, L 92, F 93, B A0, D A8, W B4, R AF, ZR B0. Numbers of X Y B W are hexadecimal.

Control port (one command per line, answer one line):
    SET M100 1       -> OK        (bit device)
    SET D100 1234    -> OK        (word; negative values stored as 16-bit two's complement)
    SET D100.3 1     -> OK        (bit 3 of a word)
    GET M100         -> 1         GET D100 -> 1234 (unsigned)
    FAIL C051        -> OK        every MC request is answered with this error complete code (hex); FAIL 0 ends it
    anything else    -> ERR <reason>

Wiring file (JSON, --wiring), makes inputs follow outputs like the machine's wiring would:
    {
      "init":  {"M300": 1, "D10": 0},                          values set at start
      "copy":  [["M1040", "M40"], ["M1041", "M41", 500], ["M1042", "M42", 0, "invert"]],
                                                              [output, input, delay ms, "invert"]: the input
                                                              takes the output's (inverted) value once the output
                                                              has held that value for the delay
      "rules": [{"when": {"M1050": 1, "M1051": 0}, "set": {"M50": 1, "M51": 0}, "delay_ms": 300}]
                                                              once all "when" addresses hold these values for
                                                              delay_ms, write "set" (again only after the
                                                              condition was broken and met anew)
    }
"""
import argparse
import json
import re
import socket
import socketserver
import struct
import sys
import threading
import time

CODES = {"X": 0x9C, "Y": 0x9D, "M": 0x90, "L": 0x92, "F": 0x93, "B": 0xA0,
         "D": 0xA8, "W": 0xB4, "R": 0xAF, "ZR": 0xB0}
BIT_DEVICES = {0x9C, 0x9D, 0x90, 0x92, 0x93, 0xA0}
HEX_NUMBERED = {"X", "Y", "B", "W"}
ADDRESS = re.compile(r"^(ZR|[A-Z])([0-9A-F]+)(?:\.(\d+))?$")


def log(text):
    sys.stderr.write("plc: %s\n" % text)
    sys.stderr.flush()


def parse_address(text):
    """'M100' -> (0x90, 100, None); 'D100.3' -> (0xA8, 100, 3)."""
    m = ADDRESS.match(text.strip().upper())
    if not m or m.group(1) not in CODES:
        raise ValueError("bad address " + text)
    name, number, bit = m.groups()
    code = CODES[name]
    addr = int(number, 16 if name in HEX_NUMBERED else 10)
    if bit is not None and (code in BIT_DEVICES or int(bit) > 15):
        raise ValueError("bad bit in " + text)
    return code, addr, None if bit is None else int(bit)


class Memory:
    def __init__(self):
        self.lock = threading.RLock()
        self.cells = {}     # device code -> {number: bit or word}
        self.fail = 0       # error complete code every MC request gets (0 = none)

    def _get(self, code, addr):
        return self.cells.get(code, {}).get(addr, 0)

    def _put(self, code, addr, value):
        self.cells.setdefault(code, {})[addr] = value

    def read_words(self, code, head, points):
        with self.lock:
            if code in BIT_DEVICES:
                return [sum(self._get(code, head + 16 * w + b) << b for b in range(16)) for w in range(points)]
            return [self._get(code, head + w) for w in range(points)]

    def write_words(self, code, head, words):
        with self.lock:
            for w, word in enumerate(words):
                if code in BIT_DEVICES:
                    for b in range(16):
                        self._put(code, head + 16 * w + b, (word >> b) & 1)
                else:
                    self._put(code, head + w, word)

    def get(self, address):
        code, addr, bit = address
        with self.lock:
            value = self._get(code, addr)
            return value if bit is None else (value >> bit) & 1

    def set(self, address, value):
        code, addr, bit = address
        with self.lock:
            if code in BIT_DEVICES:
                self._put(code, addr, 1 if value else 0)
            elif bit is None:
                self._put(code, addr, value & 0xFFFF)
            else:
                word = self._get(code, addr)
                self._put(code, addr, (word | (1 << bit)) if value else (word & ~(1 << bit)))


class Rule:
    def __init__(self, when, assign, delay_ms):
        self.when = when            # [(address, value)]
        self.assign = assign        # [(address, value)]
        self.delay = delay_ms / 1000.0
        self.since = None
        self.fired = False


def load_wiring(path, memory):
    with open(path) as f:
        table = json.load(f)
    for name, value in table.get("init", {}).items():
        memory.set(parse_address(name), int(value))
    rules = []
    for entry in table.get("copy", []):
        src, dst = parse_address(entry[0]), parse_address(entry[1])
        delay = int(entry[2]) if len(entry) > 2 else 0
        invert = len(entry) > 3 and entry[3] == "invert"
        for value in (0, 1):
            rules.append(Rule([(src, value)], [(dst, value ^ 1 if invert else value)], delay))
    for entry in table.get("rules", []):
        when = [(parse_address(k), int(v)) for k, v in entry["when"].items()]
        assign = [(parse_address(k), int(v)) for k, v in entry["set"].items()]
        rules.append(Rule(when, assign, int(entry.get("delay_ms", 0))))
    return rules


def run_rules(memory, rules):
    while True:
        now = time.monotonic()
        with memory.lock:
            for rule in rules:
                if all(memory.get(a) == v for a, v in rule.when):
                    if rule.since is None:
                        rule.since = now
                    if not rule.fired and now - rule.since >= rule.delay:
                        rule.fired = True
                        for a, v in rule.assign:
                            memory.set(a, v)
                else:
                    rule.since = None
                    rule.fired = False
        time.sleep(0.01)


def recv_exact(sock, count):
    data = b""
    while len(data) < count:
        chunk = sock.recv(count - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


class McHandler(socketserver.BaseRequestHandler):
    def handle(self):
        log("MC client %s:%d connected" % self.client_address)
        try:
            while True:
                head = recv_exact(self.request, 9)
                subheader, net, pc, io, station, length = struct.unpack("<HBBHBH", head)
                body = recv_exact(self.request, length)
                if subheader != 0x0050:
                    log("bad subheader %04X, closing" % subheader)
                    return
                code, data = self.serve(body)
                payload = struct.pack("<H", code) + (data if code == 0 else struct.pack("<BBHB", net, pc, io, station) + body[2:6])
                self.request.sendall(struct.pack("<HBBHBH", 0x00D0, net, pc, io, station, len(payload)) + payload)
        except (ConnectionError, OSError):
            pass
        log("MC client %s:%d gone" % self.client_address)

    def serve(self, body):
        memory = self.server.memory
        if memory.fail:
            return memory.fail, b""
        if len(body) < 12:
            return 0xC061, b""
        command, sub, addr_lo, addr_hi, device, points = struct.unpack("<HHHBBH", body[2:12])
        head = addr_lo | (addr_hi << 16)
        if command not in (0x0401, 0x1401) or sub != 0x0000:
            return 0xC059, b""
        if device not in CODES.values():
            return 0xC05C, b""
        if not 1 <= points <= 960:
            return 0xC051, b""
        if command == 0x0401:
            if len(body) != 12:
                return 0xC061, b""
            return 0, struct.pack("<%dH" % points, *memory.read_words(device, head, points))
        if len(body) != 12 + 2 * points:
            return 0xC061, b""
        memory.write_words(device, head, list(struct.unpack("<%dH" % points, body[12:])))
        return 0, b""


class ControlHandler(socketserver.StreamRequestHandler):
    def handle(self):
        memory = self.server.memory
        for raw in self.rfile:
            line = raw.decode("ascii", "replace").strip()
            if not line:
                continue
            parts = line.split()
            try:
                if parts[0].upper() == "SET" and len(parts) == 3:
                    memory.set(parse_address(parts[1]), int(parts[2], 0))
                    answer = "OK"
                    log("control: " + line)
                elif parts[0].upper() == "FAIL" and len(parts) == 2:
                    memory.fail = int(parts[1], 16)
                    answer = "OK"
                    log("control: " + line)
                elif parts[0].upper() == "GET" and len(parts) == 2:
                    answer = str(memory.get(parse_address(parts[1])))
                else:
                    answer = "ERR unknown command"
            except ValueError as e:
                answer = "ERR " + str(e)
            self.wfile.write((answer + "\n").encode("ascii"))
            self.wfile.flush()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def __init__(self, port, handler, memory):
        super().__init__(("127.0.0.1", port), handler)
        self.memory = memory


def main():
    parser = argparse.ArgumentParser(description="Mitsubishi PLC stand-in (MC protocol 3E binary)")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--ctl-port", type=int, required=True)
    parser.add_argument("--wiring")
    args = parser.parse_args()
    memory = Memory()
    rules = load_wiring(args.wiring, memory) if args.wiring else []
    threading.Thread(target=run_rules, args=(memory, rules), daemon=True).start()
    control = Server(args.ctl_port, ControlHandler, memory)
    threading.Thread(target=control.serve_forever, daemon=True).start()
    log("MC on 127.0.0.1:%d, control on 127.0.0.1:%d, %d wiring rules" % (args.port, args.ctl_port, len(rules)))
    Server(args.port, McHandler, memory).serve_forever()


if __name__ == "__main__":
    main()
