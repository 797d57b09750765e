#!/usr/bin/env bash
# Builds if needed, then serves the service on http://127.0.0.1:8080, with the calendar stand-in on
# http://127.0.0.1:8081/, until Ctrl-C.
set -e
cd "$(dirname "$0")"
stub=stubs/CalendarStub/bin/Debug/net48/CalendarStub.exe
[ -f src/bin/room_custom_provider.dll ] && [ -f $stub ] || dotnet build
mkdir -p .run
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 130' INT TERM
mono $stub http://127.0.0.1:8081/ &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD/" -c nginx.conf -e stderr &
wait -n
