# 替身: 真实设备 Rorze RR751 EFEM 机器人控制器的 TCP 应答, 供 src/briteDor/Modules/Robot/RorzeRobot751.cs 驱动对接
"""Rorze RR751 EFEM robot stand-in: text orders on TCP 127.0.0.1:<port> (SC "Robot.Robot.Address").

Start:
    python3 stubs/devices/robot.py --port 6740 --map-dir /tmp/jetefem [--fail-file /tmp/jetefem/robot.fail]
Log lines go to stderr. One client at a time (a new connection replaces the old one); the robot state is kept.

Lines end with "\\r". The unit is "TRB<n>"; answers repeat the unit and the command.
    order   oTRB1.CMD            or   oTRB1.CMD(p1,p2,...)
    ack     aTRB1.CMD            the order is accepted (motion started)
    nak     nTRB1.CMD:code       the line is not understood: 01 syntax, 02 unknown command, 03 bad parameter
    cancel  cTRB1.CMD:code       the order is refused: 0101 arm already holds a wafer, 0102 arm holds no wafer,
                                 0103 no wafer in the slot, 0104 slot holds a wafer, 0105 busy (motion running),
                                 0106 not homed, or the code from the fail file
    event   eTRB1.CMD:AB[,data]  the motion ended; AB = wafer on arm 1 / arm 2 ("1"/"0"); data for MAPP
Orders (station = module name as the driver writes it, e.g. LP1; slot from 1; arm 1 = Blade1, 2 = Blade2, 3 = both,
both = arm 1 at the slot and arm 2 at the slot above):
    HOME                      origin search (needed before the motions below)
    LOAD(station,slot,arm)    pick: the arm(s) must be empty and the slot(s) hold wafers
    UNLD(station,slot,arm)    place: the arm(s) must hold wafers and the slot(s) be empty
    EXCH(station,slot,arm)    swap: pick with arm (1 or 2) from the slot, then place the other arm's wafer there
    GOTO(station,slot,arm,PICK|PLACE)   move in front of the slot
    CLMP(arm) / UCLM(arm)     grip / release the wafer on the arm
    MAPP(station)             map the station; event data = the slot map, one char per slot, slot 1 first
    WCHK(arm)                 read the wafer sensors
    SSPD(n)                   set the speed (1..100)
    STOP                      stop: the running motion ends without its event; answered with ack and event
    RSTA                      reset: as STOP, also accepted while busy
Station contents: file <map-dir>/<station>.map, first line one char per slot (0 empty, 1..5 wafer, as the load port
stand-in reads it, e.g. /tmp/jetefem/LP1.map). Read when the station is first used and again whenever the file
changes (a new carrier); picks and places change the robot's copy only. No file: 25 empty slots.
--fail-file FILE: read at each order; lines "CMD" or "CMD/CODE": that order is cancelled (code default 0200).
--motion-time SEC: time of one motion, default 0.3.
"""
import argparse
import os
import re
import socket
import sys
import threading
import time

ORDER = re.compile(r"^o(TRB\d+)\.([A-Z]{4})(?:\((.*)\))?$")
ARITY = {"HOME": 0, "LOAD": 3, "UNLD": 3, "EXCH": 3, "GOTO": 4, "CLMP": 1, "UCLM": 1, "MAPP": 1, "WCHK": 1,
         "SSPD": 1, "STOP": 0, "RSTA": 0}


class Robot:
    def __init__(self, args):
        self.args = args
        self.lock = threading.RLock()
        self.conn = None
        self.homed = False
        self.arms = [False, False]
        self.speed = 100
        self.stations = {}
        self.motion = 0
        self.busy = False

    def log(self, text):
        sys.stderr.write("robot: %s\n" % text)
        sys.stderr.flush()

    def send(self, line):
        self.log("-> %s" % line)
        with self.lock:
            if self.conn is None:
                return
            try:
                self.conn.sendall((line + "\r").encode("ascii"))
            except OSError:
                pass

    def arm_text(self):
        return "".join("1" if a else "0" for a in self.arms)

    def station(self, name):
        path = os.path.join(self.args.map_dir, name + ".map")
        try:
            stamp = os.stat(path).st_mtime_ns
        except OSError:
            stamp = None
        old = self.stations.get(name)
        if old is None or old[0] != stamp:
            slots = ["0"] * 25
            if stamp is not None:
                with open(path) as f:
                    line = f.readline().strip()
                if line:
                    slots = list(line)
            old = (stamp, slots)
            self.stations[name] = old
        return old[1]

    def fail_code(self, cmd):
        path = self.args.fail_file
        if not path or not os.path.isfile(path):
            return None
        with open(path) as f:
            for line in f:
                name, _, code = line.strip().partition("/")
                if name.strip().upper() == cmd:
                    return code.strip() or "0200"
        return None

    def check(self, cmd, p):
        """Return a cancel code, or None and the function that applies the motion's effect."""
        if cmd in ("HOME", "STOP", "RSTA", "SSPD", "WCHK", "CLMP", "UCLM"):
            return None, None
        if not self.homed:
            return "0106", None
        if cmd == "MAPP":
            self.station(p[0])
            return None, None
        if cmd == "GOTO":
            return None, None
        slots = self.station(p[0])
        slot = int(p[1]) - 1
        arm = int(p[2])
        pairs = [(0, slot), (1, slot + 1)] if arm == 3 else [(arm - 1, slot)]
        if any(s < 0 or s >= len(slots) for _, s in pairs):
            raise ValueError("slot")
        if cmd == "LOAD":
            for a, s in pairs:
                if self.arms[a]:
                    return "0101", None
                if slots[s] == "0":
                    return "0103", None
            return None, lambda: [self.move(slots, s, a, True) for a, s in pairs]
        if cmd == "UNLD":
            for a, s in pairs:
                if not self.arms[a]:
                    return "0102", None
                if slots[s] != "0":
                    return "0104", None
            return None, lambda: [self.move(slots, s, a, False) for a, s in pairs]
        # EXCH: pick with arm, place the other arm's wafer into the same slot
        if arm == 3:
            raise ValueError("arm")
        other = 2 - arm
        if self.arms[arm - 1]:
            return "0101", None
        if not self.arms[other]:
            return "0102", None
        if slots[slot] == "0":
            return "0103", None

        def swap():
            self.move(slots, slot, arm - 1, True)
            self.move(slots, slot, other, False)
        return None, swap

    def move(self, slots, slot, arm, pick):
        if pick:
            slots[slot] = "0"
            self.arms[arm] = True
        else:
            slots[slot] = "1"
            self.arms[arm] = False

    def run_motion(self, unit, cmd, p, effect, number):
        time.sleep(self.args.motion_time)
        with self.lock:
            if number != self.motion:
                return
            self.busy = False
            if cmd == "HOME":
                self.homed = True
            elif cmd == "SSPD":
                self.speed = int(p[0])
            if effect is not None:
                effect()
            data = self.arm_text()
            if cmd == "MAPP":
                data += "," + "".join(self.station(p[0]))
            self.send("e%s.%s:%s" % (unit, cmd, data))

    def handle(self, line):
        self.log("<- %s" % line)
        m = ORDER.match(line)
        if m is None:
            cmd = re.search(r"\.([A-Za-z]+)", line)
            self.send("n%s.%s:01" % ("TRB1", cmd.group(1) if cmd else "????"))
            return
        unit, cmd, params = m.group(1), m.group(2), m.group(3)
        p = [x.strip() for x in params.split(",")] if params else []
        if cmd not in ARITY:
            self.send("n%s.%s:02" % (unit, cmd))
            return
        if len(p) != ARITY[cmd] or not self.valid(cmd, p):
            self.send("n%s.%s:03" % (unit, cmd))
            return
        with self.lock:
            code = self.fail_code(cmd)
            if code is None and self.busy and cmd not in ("STOP", "RSTA"):
                code = "0105"
            effect = None
            if code is None:
                try:
                    code, effect = self.check(cmd, p)
                except (ValueError, OSError):
                    self.send("n%s.%s:03" % (unit, cmd))
                    return
            if code is not None:
                self.send("c%s.%s:%s" % (unit, cmd, code))
                return
            self.motion += 1
            self.send("a%s.%s" % (unit, cmd))
            if cmd in ("STOP", "RSTA"):
                self.busy = False
                self.send("e%s.%s:%s" % (unit, cmd, self.arm_text()))
                return
            self.busy = True
            threading.Thread(target=self.run_motion, args=(unit, cmd, p, effect, self.motion), daemon=True).start()

    @staticmethod
    def valid(cmd, p):
        try:
            if cmd in ("LOAD", "UNLD", "EXCH", "GOTO"):
                ok = p[0] != "" and int(p[1]) >= 1 and int(p[2]) in (1, 2, 3)
                return ok and (cmd != "GOTO" or p[3] in ("PICK", "PLACE"))
            if cmd in ("CLMP", "UCLM", "WCHK"):
                return int(p[0]) in (1, 2)
            if cmd == "SSPD":
                return 1 <= int(p[0]) <= 100
            if cmd == "MAPP":
                return p[0] != "" and "/" not in p[0]
            return True
        except ValueError:
            return False

    def serve(self, conn):
        buffer = b""
        while True:
            try:
                data = conn.recv(1024)
            except OSError:
                break
            if not data:
                break
            buffer += data
            while b"\r" in buffer:
                line, buffer = buffer.split(b"\r", 1)
                line = line.decode("ascii", "replace").strip()
                if line:
                    self.handle(line)
        with self.lock:
            if self.conn is conn:
                self.conn = None
        conn.close()
        self.log("client gone")

    def run(self):
        server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind(("127.0.0.1", self.args.port))
        server.listen(1)
        self.log("listening on 127.0.0.1:%d" % self.args.port)
        while True:
            conn, addr = server.accept()
            self.log("client %s:%d" % addr)
            with self.lock:
                if self.conn is not None:
                    try:
                        self.conn.shutdown(socket.SHUT_RDWR)
                    except OSError:
                        pass
                self.conn = conn
            threading.Thread(target=self.serve, args=(conn,), daemon=True).start()


def main():
    parser = argparse.ArgumentParser(description="Rorze RR751 robot stand-in (TCP)")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--map-dir", default="/tmp/jetefem")
    parser.add_argument("--fail-file")
    parser.add_argument("--motion-time", type=float, default=0.3)
    Robot(parser.parse_args()).run()


if __name__ == "__main__":
    main()
