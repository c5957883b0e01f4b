#!/usr/bin/env python3
"""Stand-in for the patch server: zips FOLDER into patch.zip, writes manifest.json (version,
patchUrl of that zip, its sha256) and serves both over HTTP on 127.0.0.1:8731 until stopped.

Usage: python3 stubs/patch-server.py FOLDER VERSION
"""
import functools
import hashlib
import http.server
import json
import os
import shutil
import signal
import sys
import tempfile

PORT = 8731

folder, version = sys.argv[1], int(sys.argv[2])
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
with tempfile.TemporaryDirectory(prefix="prirevia-patch-") as served:
    patch = shutil.make_archive(os.path.join(served, "patch"), "zip", folder)
    with open(patch, "rb") as f:
        sha256 = hashlib.sha256(f.read()).hexdigest()
    with open(os.path.join(served, "manifest.json"), "w") as f:
        json.dump({"version": version, "patchUrl": "http://127.0.0.1:%d/patch.zip" % PORT, "sha256": sha256}, f)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=served)
    http.server.ThreadingHTTPServer(("127.0.0.1", PORT), handler).serve_forever()
