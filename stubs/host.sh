#!/bin/sh
# Stand-in for the Windows host the programs expect: runs a command with the stand-ins of stubs/ in
# place. Usage: stubs/host.sh COMMAND [ARGS...]
# - $GALVATIA_STUBS (default /tmp/galvatia-stubs) keeps the devices' state; the machine registry
#   (stubs/registry) is copied there afresh and named by MONO_REGISTRY_PATH.
# - build/galvatia.exe is a copy of the Mono binary, and build/host/mono points at it: a program run
#   as "build/galvatia.exe build/Galvatia.exe", or a test host that Mono runs from PATH, has the
#   process image build/galvatia.exe, which the worker's case-insensitive check takes for
#   ..\Galvatia.exe, as the window program's image is on Windows.
# - the Chroma, update and account services run while the command runs (stubs/services), and so
#   does build/host/iCUE, a copy of sleep that stands for the iCUE application beside its SDK
#   stand-in (native/cuesdk.c): the program looks for a process named iCUE.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
export GALVATIA_STUBS="${GALVATIA_STUBS:-/tmp/galvatia-stubs}"
mkdir -p "$GALVATIA_STUBS" "$root/build/host"
rm -rf "$GALVATIA_STUBS/registry"; cp -r "$root/stubs/registry" "$GALVATIA_STUBS/registry"
export MONO_REGISTRY_PATH="$GALVATIA_STUBS/registry"
# The update stand-in offers the installed version unless a newer one is asked for.
export GALVATIA_OFFER_VERSION="${GALVATIA_OFFER_VERSION:-0.15.2}"
cp "$(readlink -f "$(command -v mono)")" "$root/build/galvatia.exe"
ln -sf ../galvatia.exe "$root/build/host/mono"
export PATH="$root/build/host:$PATH"
"$root/stubs/services/start.sh" || exit 1
cp "$(command -v sleep)" "$root/build/host/iCUE"
"$root/build/host/iCUE" infinity &
icue=$!
"$@"
status=$?
kill "$icue"
"$root/stubs/services/stop.sh"
exit $status
