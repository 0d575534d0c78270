#!/usr/bin/env python3
"""Stand-in for a GPS tracker on a serial port (the device the configurator talks to).

It opens a pseudo-terminal, prints its path (System.IO.Ports opens it like a COM port on Linux)
and answers each line it reads, from a JSON file of replies keyed by query, e.g.
{"VERSION#": "VERSION:GS915_V1.0", "SOSALM#": "SOSALM:ON,1"}:
- an "AT^GT_CM=" prefix is stripped;
- a known query gets its stored reply, then "OK";
- a setting "NAME,a,b#" gets "OK" and stores "NAME:a,b" as the reply to "NAME#" from then on;
- anything else gets "UNKNOWN CMD!".
Replies end in CRLF, as a tracker's do. It runs until its standard input closes.

    python3 stubs/fake_device.py replies.json
"""
import json
import os
import re
import select
import sys
import tty

SETTING = re.compile(r"^([A-Za-z0-9_]+),(.*)#$")


def answer(line, replies):
    if line.startswith("AT^GT_CM="):
        line = line[len("AT^GT_CM="):]
    if line in replies:
        return [replies[line], "OK"]
    m = SETTING.match(line)
    if m:
        replies[m.group(1) + "#"] = m.group(1) + ":" + m.group(2)
        return ["OK"]
    return ["UNKNOWN CMD!"]


def main():
    with open(sys.argv[1], encoding="utf-8") as f:
        replies = json.load(f)
    master, slave = os.openpty()
    # No echo and no newline translation, so the app reads exactly what is written here.
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    buf = b""
    while True:
        ready, _, _ = select.select([master, sys.stdin], [], [])
        if sys.stdin in ready and not sys.stdin.buffer.read1(4096):
            return
        if master in ready:
            try:
                buf += os.read(master, 4096)
            except OSError:
                continue
            *lines, buf = re.split(rb"\r\n|\r|\n", buf)
            for raw in lines:
                line = raw.decode("utf-8", "replace").strip()
                if line:
                    out = "".join(r + "\r\n" for r in answer(line, replies))
                    os.write(master, out.encode("utf-8"))


if __name__ == "__main__":
    main()
