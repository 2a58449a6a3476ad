#!/usr/bin/env bash
# Starts the stand-ins of stubs/ (the SQL Server stand-in on 127.0.0.1:14330, Azurite on
# 127.0.0.1:10000-10002) and lorvinix.Web's example site (127.0.0.1:18080), runs the command
# given, then stops them. Data lives in a new temporary folder each time.
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
data=$(mktemp -d)
[ -d "$stubs/node_modules" ] || (cd "$stubs" && npm ci --no-audit --no-fund >/dev/null) || exit 1
dotnet build "$stubs/SqlServer/SqlServer.csproj" -nologo -v q >/dev/null || exit 1

mono "$stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe" 14330 "$data/sql" >"$data/sql.log" 2>&1 &
pids=$!
"$stubs/node_modules/.bin/azurite" --silent --skipApiVersionCheck --location "$data/azurite" >"$data/azurite.log" 2>&1 &
pids="$pids $!"
bash "$stubs/../lorvinix.Web/examples/Site/serve.sh" 18080 >"$data/site.log" 2>&1 &
pids="$pids $!"
trap 'kill $pids 2>/dev/null; wait 2>/dev/null; rm -rf "$data"' EXIT

for port in 14330 10001 10002 18080; do
  for _ in $(seq 300); do (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
done
"$@"
