# 替身: 真实设备 Hirata 装载口 (load port) 控制器的串口应答, 供 src/briteDor/Devices/LP/HirataLoadPort.cs 驱动对接
"""Hirata load port stand-in: speaks the driver's frames on stdin/stdout (run it behind a pty made by socat).

Start (one per load port):
    socat pty,link=/tmp/jetefem/LP1,raw,echo=0 \
          EXEC:"python3 stubs/devices/loadport.py --map /tmp/jetefem/LP1.map",pty,raw,echo=0
The program then opens /tmp/jetefem/LP1 (SC "LoadPort.LP1.PortName"). Log lines go to stderr.

Options:
    --map FILE        the carrier on the stage. The file missing = no FOUP (clamp/load refused). Its first line
                      (25 chars of 0..5, slot 1 first, e.g. 1100000000000000000000000) is read when the port maps
                      (during MOV:FPML); a bad line makes the mapping fail with ABS:FPML/40.
    --fail CMD/CODE   this MOV command always ends with ABS:CMD/CODE (CODE from the driver's table, e.g. FPML/21).
                      May be given more than once.
    --fail-file FILE  read when a MOV command starts; lines "CMD/CODE" as above. Write or delete it while running.
    --step-time SEC   time of one motion step (clamp, dock, door, map, home), default 0.2.

Frames (as the driver builds them): 0x01 + "0000" + body + 2 hex checksum + "\\r"; checksum = last two uppercase
hex digits of the byte sum of "0000" + body. Answers use the same form: 0x01 + "00" + "00" + "TYPE:CMD[/param];" + cs + "\\r".
Line-level refusals put a code in the first "00" (01 checksum error, 02 command error, 05 alarm occurring,
06 command processing), the command echoed after it.
    MOV:CMD;    -> "MOV:CMD;" (accepted) then, when the motion ends, "INF:CMD;" or "ABS:CMD/CODE;" (failed);
                   "MOV:CMD/xx;" when the state forbids it (interlock): 01 not homed, 02 no FOUP, 03 not clamped,
                   04 not docked, 05 door open, 06 docked.
       ORGN home (close door, undock; clamp kept)   FCCL clamp   FCOP unclamp   FDOC dock   FUDC undock
       FDOP door open   FDCL door close   FPML load (clamp, dock, open door, map)   FPMU unload (close door, undock)
    GET:STAS;   -> "GET:STAS/<20 chars>;" [0] 0 normal/A error, [1] mode 0, [2] homed, [3] moving, [4..5] error code,
                   [6] FOUP, [7] clamp 0 open/1 closed, [8] latch, [9] vacuum, [10] door 0 open/1 closed,
                   [11] protrusion 1 clear, [12] door Z 0 up/1 down, [13] dock 0 undocked/1 docked, [14..19] 0.
    GET:MAPR;   -> "GET:MAPR/<25 chars>;" the map taken at the last mapping (code 08 if none since the FOUP came).
    SET:RSET;   -> "SET:RSET;" clears the error code.
"""
import argparse
import os
import sys
import threading
import time

MOVES = {
    "ORGN": ["home"],
    "FCCL": ["clamp"],
    "FCOP": ["unclamp"],
    "FDOC": ["dock"],
    "FUDC": ["undock"],
    "FDOP": ["open"],
    "FDCL": ["close"],
    "FPML": ["clamp", "dock", "open", "map"],
    "FPMU": ["close", "undock"],
}


def checksum(text):
    return "%02X" % (sum(text.encode("ascii")) & 0xFF)


class LoadPort:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Lock()
        self.homed = False
        self.clamped = False
        self.docked = False
        self.door_open = False
        self.moving = False
        self.error = "00"
        self.slot_map = None
        self.buffer = b""

    def log(self, text):
        sys.stderr.write("loadport: %s\n" % text)
        sys.stderr.flush()

    def send(self, body, code="00"):
        text = code + "00" + body
        frame = "\x01" + text + checksum(text) + "\r"
        self.log("-> %r" % frame)
        with self.lock:
            os.write(1, frame.encode("ascii"))

    def foup_present(self):
        return os.path.isfile(self.args.map)

    def read_map(self):
        try:
            with open(self.args.map) as f:
                line = f.readline().strip()
        except OSError:
            return None
        if len(line) != 25 or any(c not in "012345" for c in line):
            return None
        return line

    def fail_code(self, cmd):
        specs = list(self.args.fail)
        if self.args.fail_file and os.path.isfile(self.args.fail_file):
            with open(self.args.fail_file) as f:
                specs += [line.strip() for line in f if line.strip()]
        for spec in specs:
            name, _, code = spec.partition("/")
            if name.strip().upper() == cmd:
                return code.strip() or "C0"
        return None

    def status(self):
        s = ["0"] * 20
        s[0] = "0" if self.error == "00" else "A"
        s[2] = "1" if self.homed else "0"
        s[3] = "1" if self.moving else "0"
        s[4:6] = self.error
        s[6] = "1" if self.foup_present() else "0"
        s[7] = "1" if self.clamped else "0"
        s[8] = "0" if self.door_open else "1"
        s[9] = "1" if self.door_open else "0"
        s[10] = "0" if self.door_open else "1"
        s[11] = "1"
        s[12] = "1" if self.door_open else "0"
        s[13] = "1" if self.docked else "0"
        return "".join(s)

    def interlock(self, cmd):
        if cmd == "ORGN":
            return None
        if not self.homed:
            return "01"
        if cmd in ("FCCL", "FPML") and not self.foup_present():
            return "02"
        if cmd == "FCOP" and self.docked:
            return "06"
        if cmd == "FPML" and self.docked:
            return "06"
        if cmd == "FDOC" and not self.clamped:
            return "03"
        if cmd == "FUDC" and self.door_open:
            return "05"
        if cmd == "FDOP" and not self.docked:
            return "04"
        return None

    def step(self, name):
        time.sleep(self.args.step_time)
        if name == "home":
            self.door_open = False
            self.docked = False
            self.homed = True
        elif name == "clamp":
            self.clamped = True
        elif name == "unclamp":
            self.clamped = False
        elif name == "dock":
            self.docked = True
        elif name == "undock":
            self.docked = False
        elif name == "open":
            self.door_open = True
        elif name == "close":
            self.door_open = False
        elif name == "map":
            self.slot_map = self.read_map()
            if self.slot_map is None:
                return "40"
        return None

    def move(self, cmd):
        code = self.fail_code(cmd)
        try:
            if code is not None:
                time.sleep(self.args.step_time)
            else:
                for name in MOVES[cmd]:
                    code = self.step(name)
                    if code is not None:
                        break
        finally:
            self.moving = False
        if code is None:
            self.send("INF:%s;" % cmd)
        else:
            self.error = code
            self.send("ABS:%s/%s;" % (cmd, code))

    def handle(self, frame):
        self.log("<- %r" % frame)
        text = frame.split("\x01")[-1]
        if len(text) < 6 or checksum(text[:-2]) != text[-2:].upper():
            self.send(text[4:-2] if len(text) >= 6 else text, "01")
            return
        body = text[4:-2]
        kind, _, rest = body.partition(":")
        cmd = rest.rstrip(";").split("/")[0]
        if kind == "GET" and cmd == "STAS":
            self.send("GET:STAS/%s;" % self.status())
        elif kind == "GET" and cmd == "MAPR":
            if self.slot_map is None or not self.foup_present():
                self.send(body, "08")
            else:
                self.send("GET:MAPR/%s;" % self.slot_map)
        elif kind == "SET" and cmd == "RSET":
            self.error = "00"
            self.send("SET:RSET;")
        elif kind == "MOV" and cmd in MOVES:
            if self.moving:
                self.send(body, "06")
                return
            if self.error != "00":
                self.send(body, "05")
                return
            reason = self.interlock(cmd)
            if reason is not None:
                self.send("MOV:%s/%s;" % (cmd, reason))
                return
            if cmd == "FPML":
                self.slot_map = None
            self.moving = True
            self.send("MOV:%s;" % cmd)
            threading.Thread(target=self.move, args=(cmd,), daemon=True).start()
        else:
            self.send(body, "02")

    def run(self):
        while True:
            try:
                data = os.read(0, 1024)
            except OSError:
                return
            if not data:
                return
            self.buffer += data
            while b"\r" in self.buffer:
                frame, self.buffer = self.buffer.split(b"\r", 1)
                if b"\x01" in frame:
                    self.handle(frame.decode("ascii", "replace"))


def main():
    parser = argparse.ArgumentParser(description="Hirata load port stand-in (stdin/stdout)")
    parser.add_argument("--map", required=True)
    parser.add_argument("--fail", action="append", default=[])
    parser.add_argument("--fail-file")
    parser.add_argument("--step-time", type=float, default=0.2)
    LoadPort(parser.parse_args()).run()


if __name__ == "__main__":
    main()
