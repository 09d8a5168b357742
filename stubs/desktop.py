#!/usr/bin/env python3
"""Stand-in for Dock Desktop, the main process that starts DockAutomation.exe as its sidecar.

Starts the built exe under mono with --serve and the arguments given here (LD_LIBRARY_PATH at the
COM runtime stand-in of stubs/com), prints the ready message and each call it receives with its
caller, answers every call from a small in-memory deck model, and sends {"stop":true} to the
sidecar when its own stdin ends (Ctrl-D), then exits with the sidecar's exit code.

usage: python3 stubs/desktop.py [--typelib <tlb>|memory]"""
import json
import os
import subprocess
import sys
import threading

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, "src", "bin", "Debug", "net48", "DockAutomation.exe")

# The model: the application's name and its decks, each with a name and its tags (name -> value).
model = {"name": "Dock", "decks": [{"name": "Welcome", "tags": {}}]}


class Refused(Exception):
    def __init__(self, code, message, number):
        super().__init__(message)
        self.error = {"code": code, "message": message, "landed": "no", "number": number}


def obj(cls, steps):
    return {"t": "obj", "cls": cls, "handle": {"root": "application", "steps": steps}}


def resolve(steps):
    """The model object that a handle's steps lead to: the application, the decks, a deck or its tags."""
    target = model
    for step in steps:
        if step["m"] == "Decks":
            target = model["decks"]
        elif step["m"] == "Item":
            target = model["decks"][step["a"][0] - 1]
        elif step["m"] == "Tags":
            target = target["tags"]
    return target


def deck_index(arg):
    """The 1-based position of the deck that Item(Index) names, by number or by name."""
    decks = model["decks"]
    if arg.get("t") == "str":
        for i, deck in enumerate(decks):
            if deck["name"] == arg["v"]:
                return i + 1
        raise Refused("bad_name", "there is no deck named %r" % arg["v"], 9)
    index = arg.get("v")
    if not isinstance(index, (int, float)) or not 1 <= index <= len(decks):
        raise Refused("bad_index", "deck index %s is out of range 1..%d" % (index, len(decks)), 9)
    return int(index)


def answer(call):
    steps, member, kind, args = call["handle"]["steps"], call["member"], call["kind"], call["args"]
    target = resolve(steps)
    where = (call["cls"], member)
    if where == ("_Application", "Name"):
        return {"t": "str", "v": model["name"]}
    if where == ("_Application", "Decks"):
        return obj("Decks", [{"m": "Decks"}])
    if where in (("Decks", "Count"), ("Tags", "Count")):
        return {"t": "i4", "v": len(target)}
    if where == ("Decks", "Item") and args:
        return obj("Deck", steps + [{"m": "Item", "a": [deck_index(args[0])]}])
    if where == ("Decks", "Add"):
        name = args[0]["v"] if args and args[0].get("t") == "str" else "Deck %d" % (len(target) + 1)
        target.append({"name": name, "tags": {}})
        return obj("Deck", steps + [{"m": "Item", "a": [len(target)]}])
    if where == ("Deck", "Name") and kind == "put":
        target["name"] = str(call["value"].get("v", ""))
        return {"t": "empty"}
    if where == ("Deck", "Name"):
        return {"t": "str", "v": target["name"]}
    if where == ("Deck", "Tags"):
        return obj("Tags", steps + [{"m": "Tags"}])
    if where == ("Tags", "Item") and args:
        if args[0].get("v") not in target:
            raise Refused("bad_name", "there is no tag named %r" % args[0].get("v"), 9)
        return {"t": "str", "v": str(target[args[0]["v"]].get("v", ""))}
    if where == ("Tags", "Add") and len(args) == 2:
        target[args[0].get("v")] = args[1]
        return args[1]
    raise Refused("not_supported", "%s.%s is not supported with these arguments" % where, 438)


def main():
    env = dict(os.environ, LD_LIBRARY_PATH=os.path.join(ROOT, "stubs", "com", "lib"))
    sidecar = subprocess.Popen(["mono", EXE, "--serve"] + sys.argv[1:], stdin=subprocess.PIPE,
                               stdout=subprocess.PIPE, env=env, text=True, encoding="utf-8")
    lock = threading.Lock()

    def send(message):
        with lock:
            try:
                sidecar.stdin.write(json.dumps(message) + "\n")
                sidecar.stdin.flush()
            except (BrokenPipeError, ValueError):
                pass

    def stop_at_end_of_input():
        for _ in sys.stdin:
            pass
        send({"stop": True})

    threading.Thread(target=stop_at_end_of_input, daemon=True).start()
    for line in sidecar.stdout:
        message = json.loads(line)
        if "ready" in message:
            print("ready:", line.strip(), flush=True)
            continue
        call = message["call"]
        try:
            outcome = {"ok": True, "value": answer(call)}
        except Refused as refused:
            outcome = {"ok": False, "error": refused.error}
        except (IndexError, KeyError, TypeError) as e:
            outcome = {"ok": False, "error": {"code": "bad_handle", "message": "no such object: %s" % e, "landed": "no"}}
        print("call:", json.dumps(call, separators=(",", ":")), flush=True)
        print("  ->", json.dumps(outcome, separators=(",", ":")), flush=True)
        send({"id": message["id"], "outcome": outcome})
    return sidecar.wait()


if __name__ == "__main__":
    sys.exit(main())
