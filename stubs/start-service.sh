#!/usr/bin/env bash
# Stand-in for the Service Control Manager's start of ScreenAgentService: builds the service and the
# native stand-ins, puts SaSession.exe beside ScreenAgentSvc.exe and runs the service with mono-service
# in the foreground until it gets SIGTERM. Logged-on sessions: the lines of $WTS_SESSIONS_FILE
# (default ./sessions); file log: $XLS_LOG_FILE (default ./ScreenAgentSvc.log); event log: stdout.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
native="$root/stubs/native/bin"
bin="$root/ScreenAgentSvc/bin/Release/net48"
make -s -C "$root/stubs/native"
dotnet build "$root/ScreenAgentSvc/ScreenAgentSvc.csproj" -c Release -nologo -v q
cp "$native/SaSession.exe" "$bin/"
export WTS_SESSIONS_FILE="${WTS_SESSIONS_FILE:-$PWD/sessions}"
export XLS_LOG_FILE="${XLS_LOG_FILE:-$PWD/ScreenAgentSvc.log}"
export MONO_TRACE_LISTENER="${MONO_TRACE_LISTENER:-Console.Out}"
LD_PRELOAD="$native/libwin32stub.so" LD_LIBRARY_PATH="$native" exec mono-service --no-daemon "$bin/ScreenAgentSvc.exe"
