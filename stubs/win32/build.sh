#!/usr/bin/env bash
# Builds libwin32.so, the stand-in for the Windows API (see win32.c), into stubs/win32/bin/, from
# where XnaUtils.csproj copies it into the build output beside XnaUtils.dll.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
if [ ! bin/libwin32.so -nt win32.c ]; then
  gcc -shared -fPIC -O2 -Wall -o bin/libwin32.so win32.c -lX11 -lpthread
fi
