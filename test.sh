#!/usr/bin/env bash
# Builds the library, the stand-in for the Windows API (stubs/win32) and the tests, then runs all
# tests under mono, in a virtual X display for the Windows Forms one.
set -eo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/win32/libwin32stub.so stubs/win32/win32stub.c -lpthread
dotnet build tests/DeviceSDK.Tests -c Release -nologo -v q
PKG=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$PKG/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/DeviceSDK.Tests/bin/Release/net48/DeviceSDK.Tests.dll -noshadow | tee /tmp/devicesdk-tests.log || nStatus=$?
# The closing line as "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/devicesdk-tests.log |
    awk '{ print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed" }'
exit ${nStatus:-0}
