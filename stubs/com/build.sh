#!/bin/sh
# Builds the COM runtime stand-in (comstandin.c) into stubs/com/lib, under each DLL's name as mono
# looks for it there: libole32.so, liboleaut32.so, librpcrt4.so, libkernel32.so.
set -e
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -Wextra -o lib/libcomstandin.so comstandin.c -lpthread
for name in ole32 oleaut32 rpcrt4 kernel32; do ln -sf libcomstandin.so "lib/lib$name.so"; done
