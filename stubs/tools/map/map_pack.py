#!/usr/bin/env python3
"""Stand-in for the release's map pack tool (tools/map/map_pack.py).

Written for this project's tests and local runs; the release's own tool cannot be had here.
It does the one command the setup calls, and checks for real that a pack and its identity
document belong together:
    python3 map_pack.py validate PACK --identity FILE
The identity (schema soltedex.map-pack-identity.v1) must be well formed and declare the pack's
exact length and SHA-256. Exit 0 = valid pair, 20 = malformed or mismatched artifact,
21 = the files could not be read (transient).
"""
import argparse
import hashlib
import json
import re
import sys

INVALID = 20
TRANSIENT = 21
SHA256 = re.compile(r"^[0-9a-f]{64}$")


class Invalid(Exception):
    pass


def section(document, name):
    value = document.get(name)
    if not isinstance(value, dict):
        raise Invalid("identity %s must be an object" % name)
    return value


def integer(parent, name, label):
    value = parent.get(name)
    # bool is an int in Python; a JSON true is not a number here.
    if not isinstance(value, int) or isinstance(value, bool):
        raise Invalid("identity %s.%s must be an integer" % (label, name))
    return value


def digest(parent, name, label):
    value = parent.get(name)
    if not isinstance(value, str) or not SHA256.match(value):
        raise Invalid("identity %s.%s must be 64 lowercase hex digits" % (label, name))
    return value


def validate(pack_path, identity_path):
    with open(identity_path, "rb") as f:
        raw = f.read()
    try:
        document = json.loads(raw)
    except ValueError as error:
        raise Invalid("identity is not JSON: %s" % error)
    if not isinstance(document, dict) or document.get("schema") != "soltedex.map-pack-identity.v1":
        raise Invalid("identity schema is not soltedex.map-pack-identity.v1")
    pack = section(document, "pack")
    runtime = section(document, "runtime")
    source = section(document, "source_identity")
    declared_bytes = integer(pack, "bytes", "pack")
    declared_sha = digest(pack, "sha256", "pack")
    if integer(runtime, "minimum_map_format", "runtime") > integer(runtime, "maximum_map_format", "runtime"):
        raise Invalid("identity runtime format range is empty")
    digest(source, "sha256", "source_identity")

    hasher = hashlib.sha256()
    length = 0
    with open(pack_path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            hasher.update(block)
            length += len(block)
    if length != declared_bytes:
        raise Invalid("pack is %d bytes; identity declares %d" % (length, declared_bytes))
    if hasher.hexdigest() != declared_sha:
        raise Invalid("pack SHA-256 %s does not match identity %s" % (hasher.hexdigest(), declared_sha))


def main():
    parser = argparse.ArgumentParser(description="map pack tool stand-in")
    commands = parser.add_subparsers(dest="command", required=True)
    check = commands.add_parser("validate")
    check.add_argument("pack")
    check.add_argument("--identity", required=True)
    args = parser.parse_args()
    try:
        validate(args.pack, args.identity)
    except Invalid as error:
        print("map_pack: invalid artifact: %s" % error, file=sys.stderr)
        return INVALID
    except OSError as error:
        print("map_pack: cannot read: %s" % error, file=sys.stderr)
        return TRANSIENT
    print("map_pack: valid pair")
    return 0


if __name__ == "__main__":
    sys.exit(main())
