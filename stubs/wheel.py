#!/usr/bin/env python3
"""Stand-in for the USB filter wheel: no wheel is attached to these machines.

Serves the wheel's serial protocol, as WheelController speaks it, on a pseudo-terminal, whose path is
printed as the first line. It keeps its own state and computes every reply from it; moves take time.
While the port is set to 115200 baud it is the bootloader, which takes a firmware image a byte at a time.

    python3 stubs/wheel.py [--hardware NAME] [--firmware X.Y.Z] [--slots N] [--link PATH] [--image FILE]
"""
import argparse
import fcntl
import os
import pty
import select
import struct
import sys
import termios
import time
import tty


class Wheel:
    def __init__(self, hardware, firmware, slots):
        self.hardware = hardware
        self.firmware = firmware
        self.version = tuple(int(x) for x in firmware.split("."))
        self.slots = slots
        self.serial = "SN%05d" % (os.getpid() % 100000)
        self.slot = 1
        self.approach = 0
        self.factory_defaults()

    def factory_defaults(self):
        self.speed = 7
        self.threshold = 30
        self.jitter = 3
        self.calibration = 0
        self.pulse_width = 1500
        self.planetary = False
        self.auto_centre = False

    def at_least(self, version):
        return self.version >= version

    def move(self, slot, steps):
        """Turns the wheel by steps slots, taking time as the motor would, and sets the approach."""
        time.sleep((11 - self.speed) * 0.02 * steps + 0.03)
        self.slot = slot
        self.approach = 4 * (7 - self.speed) + (self.threshold - 30)
        return "P%d" % slot

    def on_off(self, name, value):
        return "%s %s" % (name, "ON" if value else "OFF")

    def calibration_line(self):
        return "Offset: %d" % self.calibration

    def serve(self, cmd):
        """Answers one two-character command; None where the wheel sends nothing."""
        first, arg = cmd[0], cmd[1]
        queries = {
            "I0": lambda: self.hardware,
            "I1": lambda: "Firmware " + self.firmware,
            "I2": lambda: "P%d" % self.slot,
            "I3": lambda: self.serial,
            "I4": lambda: "MaxSpeed %d%%" % (self.speed * 10),
            "I5": lambda: "Jitter %d" % self.jitter,
            "I6": self.calibration_line,
            "I7": lambda: "Threshold %d" % self.threshold,
            "I8": lambda: "FilterSlots %d" % self.slots,
            "I9": lambda: "Pulse Width %duS" % self.pulse_width,
            "IA": lambda: "Pulses %d" % self.approach,
            "ID": lambda: self.on_off("Planetary", self.planetary),
            "IE": lambda: self.on_off("AutoCenter", self.auto_centre),
            "T0": lambda: "Sensors index=%d code=%s" % (self.slot == 1, format(self.slot, "04b")),
        }
        if cmd in queries:
            return queries[cmd]()
        if cmd == "T1" and not self.at_least((1, 7, 0)):
            return "Calibration %d" % self.calibration
        if first == "G" and arg.isdigit() and 1 <= int(arg) <= self.slots:
            ahead = (int(arg) - self.slot) % self.slots
            return self.move(int(arg), min(ahead, self.slots - ahead))
        if first in "FB" and arg.isdigit():
            steps = int(arg)
            return self.move((self.slot - 1 + (steps if first == "F" else -steps)) % self.slots + 1, steps)
        if first == "S" and arg in "0123456789A" and (arg != "A" or self.at_least((1, 8, 0))):
            self.speed = int(arg, 16) or 10
            return queries["I4"]()
        if cmd in ("(1", ")1") and self.at_least((2, 0, 0)) or cmd in ("C1", "C2") and not self.at_least((2, 0, 0)):
            self.calibration += 1 if cmd in ("(1", "C1") else -1
            return self.calibration_line()
        if cmd in ("C1", "C0"):
            self.auto_centre = cmd == "C1"
            return queries["IE"]()
        if cmd in ("]]", "[["):
            self.jitter = min(9, max(1, self.jitter + (1 if cmd == "]]" else -1)))
            return queries["I5"]()
        if cmd in ("}1", "{1"):
            self.threshold += 1 if cmd == "}1" else -1
            return queries["I7"]()
        if cmd in ("M1", "N1"):
            self.pulse_width += 100 if cmd == "M1" else -100
            return queries["I9"]()
        if cmd in ("P1", "P0"):
            self.planetary = cmd == "P1"
            return queries["ID"]()
        if cmd == "R0":
            return self.move(1, self.slots)
        if cmd == "R6":
            time.sleep(self.slots * 0.02)
            return None
        if cmd == "R7":
            self.factory_defaults()
            return self.move(1, self.slots)
        if cmd == "R5":
            return None
        return "ERROR Unknown command " + cmd


def bootloading(slave):
    return termios.tcgetattr(slave)[5] == termios.B115200


def unread(slave):
    """How many bytes the wheel has sent that its client has not read yet."""
    return struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0\0\0\0"))[0]


def bootloader(master, slave, image):
    """Prompts with 'g' until it reads 'r', then takes one byte after each 'y'/'x' prompt, until the
    port's speed changes: then it has rebooted, keeps the image and reports slot 1. A 'g' follows half
    a second after the last one was read, so that none is on its way when the client answers 'r'."""
    received = bytearray()
    started = False
    prompt = b"y"
    idle_since = 0.0
    while bootloading(slave):
        if not started and unread(slave):
            idle_since = time.time()
        elif not started and time.time() - idle_since >= 0.5:
            os.write(master, b"g")
            idle_since = time.time()
        if not select.select([master], [], [], 0.02)[0]:
            continue
        for byte in os.read(master, 4096):
            if started:
                received.append(byte)
            elif byte == ord("r"):
                started = True
            else:
                continue
            os.write(master, prompt)
            prompt = b"x" if prompt == b"y" else b"y"
    if started:
        # The last byte was written before the port was set to another speed.
        while select.select([master], [], [], 0.05)[0]:
            received += os.read(master, 4096)
    if image:
        with open(image, "wb") as f:
            f.write(received)
    os.write(master, b"P1\r\n")


def main():
    parser = argparse.ArgumentParser(description="Stand-in filter wheel on a pseudo-terminal.")
    parser.add_argument("--hardware", default="FilterWheel 8")
    parser.add_argument("--firmware", default="3.3.0")
    parser.add_argument("--slots", type=int, default=8)
    parser.add_argument("--link")
    parser.add_argument("--image")
    args = parser.parse_args()

    wheel = Wheel(args.hardware, args.firmware, args.slots)
    master, slave = pty.openpty()   # the slave stays open here, so the port outlives its clients
    tty.setraw(slave)
    path = os.ttyname(slave)
    if args.link:
        if os.path.lexists(args.link):
            os.remove(args.link)
        os.symlink(path, args.link)
    print(path, flush=True)

    pending = ""
    while True:
        if bootloading(slave):
            bootloader(master, slave, args.image)
            wheel.slot = 1
            pending = ""
            continue
        if not select.select([master], [], [], 0.05)[0]:
            continue
        pending += os.read(master, 4096).decode("latin-1").replace("\r", "").replace("\n", "")
        while len(pending) >= 2:
            cmd, pending = pending[:2], pending[2:]
            reply = wheel.serve(cmd)
            if reply is not None:
                os.write(master, (reply + "\r\n").encode("latin-1"))


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        sys.exit(0)
