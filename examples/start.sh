#!/usr/bin/env bash
# Builds, starts the server stand-in on 127.0.0.1:${PORT:-5080} and runs the example host against it.
# Arguments go to the host (--project DIR); SERVER_ARGS go to the server (--user NAME, --token-life S).
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-5080}
dotnet build -nologo -v q -clp:ErrorsOnly >&2
dotnet stubs/Server/bin/Debug/net10.0/TeltatixServer.dll --urls "http://127.0.0.1:$port" --data stubs/Server/data ${SERVER_ARGS:-} &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
dotnet examples/Host/bin/Debug/net10.0/Host.dll --server "http://127.0.0.1:$port" "$@"
