#!/usr/bin/env python3
"""Stand-in for the release's content processor (tools/rendition/cookless_content_pack_v1.py).

Written for this project's tests and local runs; the release's own processor cannot be had here.
It keeps the real contract the setup's PackRunner reads: four steps, each announced on stdout as
    [ACPACK] phase=i/4 step=NAME status=start elapsed=0
    [ACPACK] phase=i/4 step=NAME status=ok elapsed=N    (or status=fail)
and small real work on the dat files: validate checks the four client dats exist, base records
their sizes, export their SHA-256, place publishes manifest.json into the cache.

Usage: python3 cookless_content_pack_v1.py --dat DIR --in-place --cache CACHE
Exit 0 when done, 3 when a step fails (for example a dat file is missing).
"""
import argparse
import hashlib
import json
import os
import sys
import time

REQUIRED_DATS = ["client_portal.dat", "client_cell_1.dat", "client_highres.dat", "client_local_English.dat"]
STEPS = ["validate", "base", "export", "place"]
FAILURE = 3


class StepFailed(Exception):
    pass


def validate(dat, cache, state):
    missing = [name for name in REQUIRED_DATS if not os.path.isfile(os.path.join(dat, name))]
    if missing:
        raise StepFailed("missing dat files in %s: %s" % (dat, ", ".join(missing)))


def base(dat, cache, state):
    os.makedirs(cache, exist_ok=True)
    state["dats"] = {name: {"bytes": os.path.getsize(os.path.join(dat, name))} for name in REQUIRED_DATS}


def export(dat, cache, state):
    for name in REQUIRED_DATS:
        digest = hashlib.sha256()
        with open(os.path.join(dat, name), "rb") as f:
            for block in iter(lambda: f.read(1 << 20), b""):
                digest.update(block)
        state["dats"][name]["sha256"] = digest.hexdigest()


def place(dat, cache, state):
    # Written aside and renamed, so the cache never holds a half-written manifest.
    target = os.path.join(cache, "manifest.json")
    with open(target + ".tmp", "w", encoding="utf-8") as f:
        json.dump({"schema": "stand-in.content-pack.v1", "dats": state["dats"]}, f, indent=1, sort_keys=True)
    os.replace(target + ".tmp", target)


def main():
    parser = argparse.ArgumentParser(description="content processor stand-in")
    parser.add_argument("--dat", required=True)
    parser.add_argument("--in-place", action="store_true", required=True)
    parser.add_argument("--cache", required=True)
    args = parser.parse_args()

    work = {"validate": validate, "base": base, "export": export, "place": place}
    state = {}
    started = time.monotonic()
    for index, step in enumerate(STEPS, 1):
        print("[ACPACK] phase=%d/%d step=%s status=start elapsed=0" % (index, len(STEPS), step), flush=True)
        step_started = time.monotonic()
        try:
            work[step](args.dat, args.cache, state)
        except (StepFailed, OSError) as error:
            print("[ACPACK] phase=%d/%d step=%s status=fail elapsed=%d"
                  % (index, len(STEPS), step, time.monotonic() - step_started), flush=True)
            print("processor: %s failed: %s" % (step, error), file=sys.stderr, flush=True)
            return FAILURE
        print("[ACPACK] phase=%d/%d step=%s status=ok elapsed=%d"
              % (index, len(STEPS), step, time.monotonic() - step_started), flush=True)
    print("processor: done in %d s" % (time.monotonic() - started), flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
