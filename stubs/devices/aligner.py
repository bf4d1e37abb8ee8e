# 替身: 真实设备 预对准器 (pre-aligner) 控制器的 TCP 应答, 供 src/briteDor/Devices/PA/TcpPreAligner.cs 的 TcpPreAligner 驱动对接
"""Pre-aligner stand-in: text lines on TCP 127.0.0.1:<port> (SC "Aligner1.Address").

Start:
    python3 stubs/devices/aligner.py --port 6750 [--fail-file /tmp/jetefem/aligner.fail] [--motion-time 0.3]
Log lines go to stderr. One client at a time (a new connection replaces the old one); the state is kept.

Lines end with "\\r"; codes are 4 hex digits, 2EB0 and above are errors.
    HOME   -> "ACK:HOME", after the motion "INF:HOME" (homed, error cleared) or "ABS:HOME/<code>" (error kept);
              "NAK:HOME/0105" while a motion runs
    STAT   -> "STAT/<code>" the error code (0000 none)
    STOP   -> "ACK:STOP", the running motion ends without its completion
    other  -> "NAK:<CMD>/0102"
--fail-file FILE: read at each HOME; a line "HOME/<code>" makes that home end with ABS:HOME/<code>.
"""
import argparse
import os
import socket
import sys
import threading
import time


class Aligner:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Lock()
        self.conn = None
        self.error = 0
        self.motion = 0
        self.busy = False

    def log(self, text):
        sys.stderr.write("aligner: %s\n" % text)
        sys.stderr.flush()

    def send(self, line):
        self.log("-> %s" % line)
        conn = self.conn
        if conn is not None:
            try:
                conn.sendall((line + "\r").encode("ascii"))
            except OSError:
                pass

    def fail_code(self, cmd):
        path = self.args.fail_file
        if not path or not os.path.isfile(path):
            return None
        with open(path) as f:
            for line in f:
                name, _, code = line.strip().partition("/")
                if name.strip().upper() == cmd:
                    return int(code.strip() or "2EB1", 16)
        return None

    def home(self, number, code):
        time.sleep(self.args.motion_time)
        with self.lock:
            if number != self.motion:
                return
            self.busy = False
            if code is None:
                self.error = 0
                self.send("INF:HOME")
            else:
                self.error = code
                self.send("ABS:HOME/%04X" % code)

    def handle(self, line):
        self.log("<- %s" % line)
        cmd = line.strip().upper()
        with self.lock:
            if cmd == "STAT":
                self.send("STAT/%04X" % self.error)
            elif cmd == "STOP":
                self.motion += 1
                self.busy = False
                self.send("ACK:STOP")
            elif cmd == "HOME":
                if self.busy:
                    self.send("NAK:HOME/0105")
                    return
                self.motion += 1
                self.busy = True
                self.send("ACK:HOME")
                threading.Thread(target=self.home, args=(self.motion, self.fail_code(cmd)), daemon=True).start()
            else:
                self.send("NAK:%s/0102" % cmd)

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
                if line.strip():
                    self.handle(line.decode("ascii", "replace"))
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
            old, self.conn = self.conn, conn
            if old is not None:
                try:
                    old.shutdown(socket.SHUT_RDWR)
                except OSError:
                    pass
            threading.Thread(target=self.serve, args=(conn,), daemon=True).start()


def main():
    parser = argparse.ArgumentParser(description="pre-aligner stand-in (TCP)")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--fail-file")
    parser.add_argument("--motion-time", type=float, default=0.3)
    Aligner(parser.parse_args()).run()


if __name__ == "__main__":
    main()
