#!/usr/bin/env bash
# Stops the host that scripts/start.sh started.
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run"
[ -f "$run/nginx.pid" ] && nginx -c "$run/nginx.conf" -s stop 2>/dev/null
[ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null
rm -f "$run/fastcgi.pid"
if [ -f "$run/vsftpd.pid" ]; then
  pid=$(cat "$run/vsftpd.pid")
  kill "$pid" 2>/dev/null
  for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
fi
rm -f "$run/vsftpd.pid"
exit 0
