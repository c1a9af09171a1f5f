#!/bin/bash
# Starts the service stand-ins in the background: Razer Chroma's local REST service (chroma.py,
# http://127.0.0.1:54235) and Pulse 1993's update server and account API (updates.py, https on
# 127.0.0.1:443 as updates.example / studio-updates.example), after setup-hosts.sh (hosts entries,
# local CA trusted by Mono). Run as root. Waits until both answer, then writes their PIDs, one
# "<name> <pid>" per line, to $GALVATIA_STUBS/services.pids (default /tmp/galvatia-stubs); output
# goes to $GALVATIA_STUBS/chroma.out and updates.out. Services already started from that file are
# stopped first (stop.sh). Options reach the services through their environment variables, e.g.
#   GALVATIA_OFFER_VERSION=0.15.2 stubs/services/start.sh       (same version: up to date)
#   GALVATIA_UPDATE_CORRUPT=1 stubs/services/start.sh           (package body fails its hash)
#   CHROMA_HEARTBEAT_TIMEOUT=0 stubs/services/start.sh          (Chroma sessions never time out)
# see the top of chroma.py and updates.py for all of them.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
export GALVATIA_STUBS="${GALVATIA_STUBS:-/tmp/galvatia-stubs}"
mkdir -p "$GALVATIA_STUBS"
PIDS="$GALVATIA_STUBS/services.pids"

[ -f "$PIDS" ] && "$HERE/stop.sh"
"$HERE/setup-hosts.sh"

python3 "$HERE/chroma.py" > "$GALVATIA_STUBS/chroma.out" 2>&1 &
CHROMA=$!
python3 "$HERE/updates.py" > "$GALVATIA_STUBS/updates.out" 2>&1 &
UPDATES=$!
printf 'chroma %s\nupdates %s\n' "$CHROMA" "$UPDATES" > "$PIDS"

ready=""
for _ in $(seq 1 100); do
    if curl -fs -o /dev/null --max-time 2 http://127.0.0.1:${CHROMA_PORT:-54235}/razer/chromasdk \
        && curl -fs -o /dev/null --max-time 2 https://studio-updates.example/__admin/state; then
        ready=yes
        break
    fi
    if ! kill -0 "$CHROMA" 2>/dev/null || ! kill -0 "$UPDATES" 2>/dev/null; then
        break
    fi
    sleep 0.2
done
if [ -z "$ready" ]; then
    echo "start.sh: the services did not come up; see $GALVATIA_STUBS/chroma.out and updates.out" >&2
    tail -n 5 "$GALVATIA_STUBS/chroma.out" "$GALVATIA_STUBS/updates.out" >&2 || true
    "$HERE/stop.sh"
    exit 1
fi
echo "start.sh: chroma (pid $CHROMA) and updates (pid $UPDATES) answering; state in $GALVATIA_STUBS"
