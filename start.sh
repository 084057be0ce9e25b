#!/usr/bin/env bash
# Builds everything, starts the stand-in calendar servers and then the host stand-in, which reads
# commands on standard input. The settings below point the plug-ins at the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
log=$(mktemp)
dotnet build Plugins.slnx -nologo -v q >"$log" 2>&1 || { cat "$log" >&2; exit 1; }
export STUB_SERVER_PORT="${STUB_SERVER_PORT:-29380}"
export EXCHANGE_GRAPH_URL="http://localhost:$STUB_SERVER_PORT/graph/v1.0/"
export EXCHANGE_EWS_URL="http://localhost:$STUB_SERVER_PORT/ews/Exchange.asmx"
export GOOGLE_CALENDAR_URL="http://localhost:$STUB_SERVER_PORT/google/calendar/v3/"
export OUTLOOK_DATA_FILE="${OUTLOOK_DATA_FILE-$PWD/stubs/Outlook/outlook-data.json}"
dotnet stubs/Servers/bin/Debug/net10.0-windows/Servers.dll stubs/Servers/calendar-data.json >&2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
dotnet stubs/Host/bin/Debug/net10.0-windows/Host.dll
