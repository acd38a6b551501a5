#!/usr/bin/env bash
# Builds the service, the stand-ins and the tests, then runs every test under Mono.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
# The test project builds the service too, through its project reference.
dotnet build "$here/tests/Tests.csproj" -v q
make -s -C "$here/stubs"
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd "$here/tests/bin/Debug/net48"
export MONO_THREADS_PER_CPU=25 MONO_IOMAP=all
rm -f results.xml
timeout 1200 mono "$runner" Tests.dll -noshadow -xml results.xml "$@" && exit 0
# Mono's duplex net.tcp transport now and then drops a reply or a callback (README): a test
# class that failed runs again, with a service of its own, up to twice, and must pass then.
for attempt in 2 3; do
    [ -f results.xml ] || exit 1
    failed=$(python3 -c "
import xml.etree.ElementTree as ET
print(' '.join(sorted({'-class ' + t.get('type') for t in ET.parse('results.xml').iter('test') if t.get('result') == 'Fail'})))")
    [ -n "$failed" ] || exit 1
    echo "Running once more: $failed"
    rm -f results.xml
    timeout 900 mono "$runner" Tests.dll -noshadow -xml results.xml $failed && exit 0
done
exit 1
