#!/usr/bin/env python3
"""Stand-in for the release's datpipe tool (datpipe/datpipe.exe), map-source-identity command only.

Written for this project's tests and local runs; the release's own tool cannot be had here.
    datpipe.py --dat DIR map-source-identity
prints one JSON document (schema soltedex.map-source-observation.v1) whose sourceIdentitySha256
is a SHA-256 over the *.dat files of DIR in sorted name order: for each file its name, a NUL, its
length as 8 bytes little-endian, then its contents. basis and world say what was hashed.
On Linux, copy it to datpipe/datpipe.exe beside the tools folder and keep the exec bit: the setup
starts that name directly. Exit 0 = printed, 1 = no dat files or unreadable.
"""
import argparse
import hashlib
import json
import os
import struct
import sys


def observe(dat):
    names = sorted(name for name in os.listdir(dat)
                   if name.lower().endswith(".dat") and os.path.isfile(os.path.join(dat, name)))
    if not names:
        raise OSError("no .dat files in %s" % dat)
    identity = hashlib.sha256()
    files = []
    total = 0
    for name in names:
        path = os.path.join(dat, name)
        size = os.path.getsize(path)
        identity.update(name.encode("utf-8") + b"\0" + struct.pack("<Q", size))
        with open(path, "rb") as f:
            for block in iter(lambda: f.read(1 << 20), b""):
                identity.update(block)
        files.append({"name": name, "bytes": size})
        total += size
    return {
        "schema": "soltedex.map-source-observation.v1",
        "basis": {"hash": "sha256(name NUL u64le-length contents) over sorted *.dat", "files": files},
        "world": {"datCount": len(names), "bytes": total},
        "sourceIdentitySha256": identity.hexdigest(),
    }


def main():
    parser = argparse.ArgumentParser(description="datpipe stand-in")
    parser.add_argument("--dat", required=True)
    parser.add_argument("command", choices=["map-source-identity"])
    args = parser.parse_args()
    try:
        observation = observe(args.dat)
    except OSError as error:
        print("datpipe: %s" % error, file=sys.stderr)
        return 1
    print(json.dumps(observation))
    return 0


if __name__ == "__main__":
    sys.exit(main())
