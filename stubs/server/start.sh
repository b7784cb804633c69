#!/bin/bash
# Starts the stand-in VPN server in the background and waits until it accepts connections.
here=$(cd "$(dirname "$0")" && pwd)
run=${IXTENOR_SERVER_RUN:-/tmp/ixtenor-server}
mkdir -p "$run"
if [ -f "$run/pid" ] && kill -0 "$(cat "$run/pid")" 2>/dev/null; then exit 0; fi
chmod 600 "$here/server.key"
openvpn --config "$here/server.conf" --cd "$here" --daemon ixtenor-server \
    --writepid "$run/pid" --log "$run/server.log" || exit 1
for i in $(seq 50); do
    if (exec 3<>/dev/tcp/127.0.0.1/1194) 2>/dev/null; then exit 0; fi
    sleep 0.2
done
echo "stand-in server did not come up; see $run/server.log" >&2
exit 1
