#!/usr/bin/env bash
# Builds the example site and serves it on 127.0.0.1:PORT (8080 unless given):
# fastcgi-mono-server4 on PORT+1 behind nginx. Stops both on Ctrl+C or TERM.
set -u
site=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
run=$(mktemp -d)
chmod 755 "$run"
dotnet build "$site/Site.csproj" -nologo -v q >/dev/null || exit 1
sed -e "s|@PORT@|$port|g" -e "s|@FASTCGI@|$((port + 1))|g" -e "s|@SITE@|$site|g" -e "s|@RUN@|$run|g" "$site/nginx.conf" >"$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) >"$run/fastcgi.log" 2>&1 &
pids=$!
nginx -c "$run/nginx.conf" -p "$run" &
pids="$pids $!"
trap 'kill $pids 2>/dev/null; wait 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Example site on http://127.0.0.1:$port/"
wait
