#!/usr/bin/env bash
# Builds all projects and the native stand-ins, then runs the tests under Mono with the stand-ins loaded.
set -euo pipefail
cd "$(dirname "$0")"
make -s -C stubs/native
dotnet build ScreenAgent.slnx -c Release -nologo -v q
native="$PWD/stubs/native/bin"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
LD_PRELOAD="$native/libwin32stub.so" LD_LIBRARY_PATH="$native" mono "$runner" tests/bin/Release/net48/Tests.dll -noshadow "$@"
