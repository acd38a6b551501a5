#!/usr/bin/env bash
# Builds the service, the stand-ins and the tests, then runs every test under Mono.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$here/src/PelreNo.csproj" -v q
dotnet build "$here/tests/Tests.csproj" -v q
make -s -C "$here/stubs"
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd "$here/tests/bin/Debug/net48"
MONO_THREADS_PER_CPU=25 MONO_IOMAP=all mono "$runner" Tests.dll -noshadow "$@"
