#!/bin/bash
# Starts (start) or stops (stop) the services that the program and its tests talk to on this machine:
# the SQL Server stand-in. Used by start.sh and .ci/run.
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/evmeria-tpp-stubs
case "$1" in
start)
    mkdir -p $run
    python3 "$here/sqlserver.py" > $run/sqlserver.log 2>&1 & echo $! > $run/sqlserver.pid
    sleep 1
    ;;
stop)
    for pid in $run/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"; done
    ;;
esac
