#!/usr/bin/env python3
# Does the browser's part: starts the host, sends each JSON message given on the command line
# (a 4-byte little-endian length, then UTF-8 JSON) and prints each reply.
# Usage: python3 examples/browser.py '{"type":"ECHO","nonce":"1"}' '{"type":"VERSION"}'
import json, os, struct, subprocess, sys

exe = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "bin", "Debug", "net48", "NativeHostSigner.exe")
host = subprocess.Popen(["mono", exe], stdin=subprocess.PIPE, stdout=subprocess.PIPE, env=dict(os.environ, MONO_IOMAP="all"))
for message in sys.argv[1:]:
    data = json.dumps(json.loads(message)).encode("utf-8")
    host.stdin.write(struct.pack("<I", len(data)) + data)
    host.stdin.flush()
    length = struct.unpack("<I", host.stdout.read(4))[0]
    print(host.stdout.read(length).decode("utf-8"))
host.stdin.close()
sys.exit(host.wait())
