#!/bin/bash
# Starts (start) or stops (stop) the services that the program and its tests talk to on this machine:
# the local PostgreSQL server (real, Debian's; left running) with database im1tpp and the postgres role's
# password set to the BULKLOADDATABASEPASSWORD that stubs/edtv2.sql stores, the SQL Server stand-in, and the
# update server and web service stand-in on http://127.0.0.1:8765 (its reports in /tmp/evmeria-tpp-stubs).
# Used by start.sh and .ci/run.
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/evmeria-tpp-stubs
case "$1" in
start)
    "$0" stop
    mkdir -p $run
    if ! command -v pg_lsclusters >/dev/null; then
        apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
    fi
    read -r version cluster port _ _ data _ < <(pg_lsclusters -h | head -1)
    # A server that stopped with its machine, or runs outside this one's view, leaves lock files that stop a start
    pg_isready -q -p "$port" || rm -f "/var/run/postgresql/.s.PGSQL.$port.lock" "$data/postmaster.pid"
    pg_ctlcluster "$version" "$cluster" start > /dev/null 2>&1
    for i in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
    password=$(sed -n "s/.*'BULKLOADDATABASEPASSWORD', '\([^']*\)'.*/\1/p" "$here/edtv2.sql")
    echo "ALTER ROLE postgres PASSWORD :'password';" | su postgres -c "psql -q -v password='$password'"
    su postgres -c "createdb im1tpp" 2>/dev/null
    python3 "$here/sqlserver.py" > $run/sqlserver.log 2>&1 &
    python3 "$here/webservices.py" --reports $run/reports.txt > $run/webservices.log 2>&1 &
    sleep 1
    ;;
stop)
    pkill -f "$here/(sqlserver|webservices).py" || true
    ;;
esac
