#!/usr/bin/env bash
# Stand-in time server for myNTPTime: Debian's chrony, the real package, serving its own clock
# as a local stratum 10 source on loopback only (127.0.0.1 and ::1, UDP port 123). It never
# adjusts the system clock (-x) and has no command port; its pid file lives in a temporary
# folder. Installs chrony when it is missing, returns once the server is up, and does nothing
# when it already runs. Stop it with: kill "$(cat "${TMPDIR:-/tmp}/myNTPTime-chrony/chronyd.pid")"
set -eu
dir="${TMPDIR:-/tmp}/myNTPTime-chrony"
pid="$dir/chronyd.pid"
if [ -s "$pid" ] && kill -0 "$(cat "$pid")" 2>/dev/null; then
  exit 0
fi
if [ ! -x /usr/sbin/chronyd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y chrony
fi
mkdir -p "$dir"
/usr/sbin/chronyd -x 'port 123' 'bindaddress 127.0.0.1' 'bindaddress ::1' \
  'allow 127.0.0.1' 'allow ::1' 'local stratum 10' 'cmdport 0' 'bindcmdaddress /' \
  "pidfile $pid"
for _ in $(seq 50); do
  [ -s "$pid" ] && grep -q ':007B ' /proc/net/udp && exit 0
  sleep 0.1
done
echo "ntp-server.sh: chronyd did not start" >&2
exit 1
