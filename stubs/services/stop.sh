#!/bin/bash
# Stops the service stand-ins that start.sh started: only the PIDs listed in
# $GALVATIA_STUBS/services.pids (default /tmp/galvatia-stubs), then removes that file.
STUBS="${GALVATIA_STUBS:-/tmp/galvatia-stubs}"
PIDS="$STUBS/services.pids"
[ -f "$PIDS" ] || exit 0
while read -r name pid; do
    [ -n "${pid:-}" ] || continue
    # Only a process that is still one of our Python services is signalled.
    if kill -0 "$pid" 2>/dev/null && grep -q "stubs/services/$name.py" "/proc/$pid/cmdline" 2>/dev/null; then
        kill "$pid"
        for _ in $(seq 1 25); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
    fi
done < "$PIDS"
rm -f "$PIDS"
