#!/bin/bash
# Stand-in for the printers: starts one Debian snmpd per conf file of this folder, each on its own
# 127.0.0.x address (port 161, as root), with its own persistent folder; stops them by their pid
# files. The printers' host names are added to /etc/hosts: brother-printer is 127.0.0.12.
# Usage: printers.sh start|stop [state folder, default /tmp/quaberel-printers]
here="$(cd "$(dirname "$0")" && pwd)"
state="${2:-/tmp/quaberel-printers}"
export MIBS= MIBDIRS=/nonexistent
case "$1" in
start)
    grep -q "brother-printer" /etc/hosts || echo "127.0.0.12 brother-printer" >> /etc/hosts
    for conf in "$here"/*.conf; do
        name="$(basename "$conf" .conf)"
        mkdir -p "$state/$name"
        [ -f "$state/$name/pid" ] && kill -0 "$(cat "$state/$name/pid")" 2>/dev/null && continue
        SNMP_PERSISTENT_DIR="$state/$name" "$(command -v snmpd || echo /usr/sbin/snmpd)" -C -c "$conf" -p "$state/$name/pid" -LF 0-4 "$state/$name/log"
    done
    # snmpd answers once its socket is open
    for i in $(seq 50); do
        snmpget -v2c -c public -t 0.2 -r 0 127.0.0.14 .1.3.6.1.2.1.1.5.0 >/dev/null 2>&1 && break
        sleep 0.2
    done
    ;;
stop)
    for pid in "$state"/*/pid; do
        [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"
    done
    ;;
*)
    echo "usage: $0 start|stop [state folder]" >&2
    exit 2
    ;;
esac
