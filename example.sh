#!/usr/bin/env bash
# Builds the stand-in for the Windows API (stubs/win32) and the example, then lists the records of
# the PT scanner on the port given (COM1 when none is given, USB for HID) under mono.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/win32/libwin32stub.so stubs/win32/win32stub.c -lpthread
dotnet build examples/ListRecords -c Release -nologo -v q >/dev/null
mono examples/ListRecords/bin/Release/net48/ListRecords.exe "$@"
