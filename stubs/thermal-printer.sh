#!/usr/bin/env bash
# Stand-in for the receipt printers (a device, not rebuilt): two CUPS raw queues whose device is a
# socat listener on localhost that appends every byte it receives to a file in the temp folder.
#   Thermal80 (the default destination): socket://localhost:9100 -> ${TMPDIR:-/tmp}/Thermal80.bin
#   Thermal58:                            socket://localhost:9101 -> ${TMPDIR:-/tmp}/Thermal58.bin
# Idempotent; run as root. A CUPS file: device would drop raw jobs, so the device is a listener.
set -euo pipefail
out=${TMPDIR:-/tmp}

if ! command -v cupsd >/dev/null || ! command -v lp >/dev/null || ! command -v socat >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y cups cups-client socat
fi

pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 60); do
    lpstat -r 2>/dev/null | grep -q "scheduler is running" && break
    sleep 0.5
done
lpstat -r | grep -q "scheduler is running"

# add_queue NAME PORT: where nothing listens on the port yet, start a listener that appends to
# NAME.bin; then add the raw queue, enabled and accepting jobs (-E after -p).
add_queue() {
    if ! (exec 3<>"/dev/tcp/127.0.0.1/$2") 2>/dev/null; then
        setsid socat -u "TCP-LISTEN:$2,bind=127.0.0.1,reuseaddr,fork" "OPEN:$out/$1.bin,creat,append" \
            </dev/null >/dev/null 2>&1 &
    fi
    lpadmin -p "$1" -E -v "socket://localhost:$2"
}
add_queue Thermal80 9100
add_queue Thermal58 9101
lpadmin -d Thermal80
