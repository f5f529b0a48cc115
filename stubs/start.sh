#!/usr/bin/env bash
# Starts the replacement sensor API (stubs/SensorApi) on 127.0.0.1 and the headless ObdaLia app (stubs/ObdaLia.Host)
# pointed at it, reading commands from standard input; stops the server when the app quits.
# Usage: bash stubs/start.sh [--data path/to/sensorapi.json]   (OBDALIA_PORT picks the port, default 5080)
set -euo pipefail
cd "$(dirname "$0")/.."
port="${OBDALIA_PORT:-5080}"
dotnet build stubs/SensorApi -nologo -v q -clp:ErrorsOnly
dotnet build stubs/ObdaLia.Host -nologo -v q -clp:ErrorsOnly
dotnet stubs/SensorApi/bin/Debug/net10.0/SensorApi.dll --urls "http://127.0.0.1:$port" "$@" &
server=$!
trap 'kill "$server" 2>/dev/null || true' EXIT
for _ in $(seq 100); do
  curl -s -o /dev/null "http://127.0.0.1:$port/api/Account/androidversion" && break
  sleep 0.2
done
OBDALIA_API_URL="http://127.0.0.1:$port/" dotnet stubs/ObdaLia.Host/bin/Debug/net10.0/ObdaLia.Host.dll
