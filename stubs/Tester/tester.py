#!/usr/bin/env python3
"""Stand-in for the tester: a simulated safety tester on a pseudo-terminal.

It answers only at its family's rate (115200 baud for the S4 family, 9600 for SII/SIII), read from
the settings that the app gave the serial line. S4 family: a line of its own to `<XMLABORT />`, the
`IDN?` reply in the layout the README gives, its memory to `DATABASE:GET:DATA`, and
`DATABASEXML:SET:DATA` takes the lines that follow as its new memory when they form well-formed XML
(`<error>0`, else a non-zero error). SII/SIII: the `IDN?` reply ended by DC3 DC1 without a line
end, and its memory to `DATABASE:GET:DATA`. The memory file is read at start and written back
after a successful write. With --link the slave side is linked there (inside the namespace that
stubs/attach makes, where SerialPort.GetPortNames lists it).
"""
import argparse
import os
import pty
import select
import signal
import sys
import termios
import time
import tty
import xml.etree.ElementTree as ElementTree

MAKER = "MAKER"
QUIET_AFTER_WRITE = 0.7  # seconds without a line that end a database write


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--model", default="SECUTEST ST")
    parser.add_argument("--serial", default="AB123456")
    parser.add_argument("--software", default="V 3.25 / 28.05.21 - 1")
    parser.add_argument("--version", default="3.25", help="version number of S4-family models")
    parser.add_argument("--memory", required=True, help="XML file of test records")
    parser.add_argument("--link", help="path to link to the slave side, e.g. /dev/ttyUSB0")
    args = parser.parse_args()

    legacy = any(name in args.model.upper() for name in ("SII", "SIII", "S II", "S III"))
    rate = termios.B9600 if legacy else termios.B115200

    master, slave = pty.openpty()
    tty.setraw(slave)
    slave_name = os.ttyname(slave)
    os.close(slave)
    if args.link:
        temporary = args.link + ".new"
        if os.path.lexists(temporary):
            os.remove(temporary)
        os.symlink(slave_name, temporary)
        os.replace(temporary, args.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(f"ready {args.link or slave_name}", flush=True)

    def send(text):
        os.write(master, text.encode("utf-8") if isinstance(text, str) else text)

    buffer, writing, written, last_line = b"", False, [], 0.0
    try:
        while True:
            readable, _, _ = select.select([master], [], [], 0.1)
            if writing and written and time.monotonic() - last_line > QUIET_AFTER_WRITE:
                writing = False
                send(store(args.memory, written) + "\r\n")
            if not readable:
                continue
            try:
                data = os.read(master, 4096)
            except OSError:  # no one has the port open
                time.sleep(0.05)
                continue
            if termios.tcgetattr(master)[5] != rate:
                continue  # at another rate the bytes are noise to this tester
            buffer += data
            while b"\n" in buffer:
                raw, buffer = buffer.split(b"\n", 1)
                line = raw.decode("utf-8", "replace").strip("\r")
                if writing:
                    written.append(line)
                    last_line = time.monotonic()
                elif line.strip() == "<XMLABORT />" and not legacy:
                    send("<XMLABORT OK />\r\n")
                elif line.strip() == "IDN?":
                    reply = f"{MAKER};{args.model};{args.serial};{args.software}"
                    send(reply + "\x13\x11" if legacy else f"{reply};{args.version}\r\n")
                elif line.strip() == "DATABASE:GET:DATA":
                    with open(args.memory, "rb") as memory:
                        send(memory.read())
                elif line.strip() == "DATABASEXML:SET:DATA" and not legacy:
                    writing, written = True, []
                    send("<ready />\r\n")
    finally:
        if args.link and os.path.islink(args.link) and os.readlink(args.link) == slave_name:
            os.remove(args.link)


def store(memory_path, lines):
    """Takes the written lines as the new memory when they are well-formed XML."""
    text = "\n".join(lines)
    try:
        ElementTree.fromstring(text)
    except ElementTree.ParseError as error:
        return f"<error>{error.code}"
    with open(memory_path, "w", encoding="utf-8") as memory:
        memory.write(text)
    return "<error>0"


if __name__ == "__main__":
    main()
