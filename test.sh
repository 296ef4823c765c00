#!/usr/bin/env bash
# Builds every project, starts the local stand-in server (stubs/StandInServer), points the
# clients at it through HTTPS_PROXY and its CA file, and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Bridator.slnx
work=$(mktemp -d)
dotnet stubs/StandInServer/bin/Debug/net10.0/StandInServer.dll --ca-file "$work/ca.pem" > "$work/server.log" &
server=$!
trap 'kill $server 2>/dev/null || true; rm -rf "$work"' EXIT
for _ in $(seq 100); do grep -q '^READY ' "$work/server.log" && break; sleep 0.2; done
read -r _ proxy admin < <(grep '^READY ' "$work/server.log")
export HTTPS_PROXY="http://127.0.0.1:${proxy#proxy=}" NO_PROXY=127.0.0.1,localhost
export SSL_CERT_FILE="$work/ca.pem" STANDIN_ADMIN="http://127.0.0.1:${admin#admin=}"
dotnet test Bridator.slnx --no-build
