#!/bin/sh
# Builds the native stand-ins, every assembly and the tests into bin/, then runs the tests
# (skipped with --no-test).
set -e
cd "$(dirname "$0")"
mkdir -p bin
for lib in kernel32 msvfw32 msacm32; do
    gcc -O2 -Wall -shared -fPIC -o bin/lib$lib.so stubs/native/$lib.c -ldl
done
gcc -O2 -Wall -shared -fPIC -fvisibility=hidden -o bin/aviread.aui stubs/native/aviread.c -ldl
gcc -O2 -Wall -shared -fPIC -fvisibility=hidden -o bin/aviwrite.auo stubs/native/aviwrite.c
dotnet build tests/Tests.csproj -nologo -v q
if [ "$1" != "--no-test" ]; then
    # Settings go to a folder of their own, not to the user's.
    export XDG_DATA_HOME="$(mktemp -d)"
    status=0
    xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Tests.dll -noshadow -xml bin/results.xml || status=$?
    python3 -c "import xml.etree.ElementTree as t; a = t.parse('bin/results.xml').getroot()[0].attrib; print(a['passed'], 'passed,', a['failed'], 'failed,', a['skipped'], 'skipped')"
    exit $status
fi
