#!/usr/bin/env bash
# Stops what scripts/start.sh started in RUNDIR (default <repo>/run).
repo=$(cd "$(dirname "$0")/.." && pwd)
run=${1:-$repo/run}
for name in nginx fastcgi sqlserver; do
    f=$run/$name.pid
    [ -f "$f" ] || continue
    pid=$(cat "$f")
    if kill -- "-$pid" 2>/dev/null || kill "$pid" 2>/dev/null; then
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        kill -9 -- "-$pid" 2>/dev/null || kill -9 "$pid" 2>/dev/null
    fi
    rm -f "$f"
done
exit 0
