#!/usr/bin/env python3
"""Stand-in for the browser extension: delivers one JSON message to the program the way Chrome
does. It starts the program with an extension origin as the first argument, writes the message
to its input as a 4-byte little-endian length and UTF-8 JSON, and prints the framed answer.

    python3 stubs/extension.py '{"type":"media","url":"https://...","ext":"2.8.0"}' [program.exe]
"""
import struct
import subprocess
import sys

exe = sys.argv[2] if len(sys.argv) > 2 else "src/Renravex/bin/Debug/net48/Renravex.exe"
message = sys.argv[1].encode("utf-8")
run = subprocess.run(["mono", exe, "chrome-extension://renravexstandin/"],
                     input=struct.pack("<I", len(message)) + message, capture_output=True, timeout=60)
out = run.stdout
if len(out) < 4:
    sys.exit("no answer from the program")
size = struct.unpack("<I", out[:4])[0]
print(out[4:4 + size].decode("utf-8"))
