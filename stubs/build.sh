#!/bin/sh
# Builds every native stand-in (stubs/native/<name>.c) as OUTDIR/lib<name>-stub.so.
# Usage: stubs/build.sh OUTDIR     (then copy stubs/dllmap.config beside each exe as <exe>.config)
set -eu
[ $# -eq 1 ] || { echo "usage: $0 OUTDIR" >&2; exit 2; }
src=$(cd "$(dirname "$0")/native" && pwd)
mkdir -p "$1"
for c in "$src"/*.c; do
    name=$(basename "$c" .c)
    gcc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -o "$1/lib$name-stub.so" "$c"
done
echo "built into $1: $(cd "$1" && ls lib*-stub.so | tr '\n' ' ')"
