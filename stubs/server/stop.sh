#!/bin/bash
# Stops the stand-in VPN server that start.sh started.
run=${IXTENOR_SERVER_RUN:-/tmp/ixtenor-server}
[ -f "$run/pid" ] || exit 0
pid=$(cat "$run/pid")
kill "$pid" 2>/dev/null
for i in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
rm -f "$run/pid"
