#!/usr/bin/env python3
"""Stand-in for a COM client (a script's CreateObject / GetObject), for the COM runtime stand-in
in stubs/com: resolves a ProgID to its CLSID through Mono's registry, as CLSIDFromProgID would,
connects to the socket of that class, sends each line of its stdin and prints each reply.

usage: python3 stubs/comcall.py Dock.Application"""
import html
import os
import re
import socket
import sys


def registry_value(key):
    """The default value of HKCU\\key in Mono's registry, or None."""
    path = os.path.join(os.path.expanduser("~"), ".mono", "registry", "CurrentUser",
                        *key.lower().split("\\"), "values.xml")
    try:
        with open(path, encoding="utf-8") as f:
            found = re.search(r'name=""[^>]*>([^<]*)</value>', f.read())
    except OSError:
        return None
    return html.unescape(found.group(1)) if found else None


def main():
    if len(sys.argv) != 2:
        print(__doc__.splitlines()[-1], file=sys.stderr)
        return 2
    clsid = registry_value("Software\\Classes\\" + sys.argv[1] + "\\CLSID")
    if not clsid:
        print("class not registered", file=sys.stderr)
        return 1
    folder = os.environ.get("COM_STANDIN_DIR") or os.path.join(os.environ.get("TMPDIR") or "/tmp", "com-standin")
    server = socket.socket(socket.AF_UNIX)
    try:
        server.connect(os.path.join(folder, clsid.lower() + ".sock"))
    except OSError:
        print("server not running", file=sys.stderr)
        return 1
    replies = server.makefile("r", encoding="utf-8")
    for line in sys.stdin:
        server.sendall(line.rstrip("\n").encode("utf-8") + b"\n")
        reply = replies.readline()
        if not reply:
            print("server not running", file=sys.stderr)
            return 1
        print(reply, end="", flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
