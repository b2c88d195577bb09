#!/bin/sh
# Builds the native SDK stand-ins into the given output folder, under the names the P/Invoke
# declarations load: OpenNetStream.dll and the file literally named britelio\AdproXOaSDK.dll.
set -e
here="$(dirname "$0")"
out="$1"
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/OpenNetStream.dll" "$here/OpenNetStream.c"
gcc -shared -fPIC -O2 -o "$out/britelio\\AdproXOaSDK.dll" "$here/AdproXOaSDK.c" -lpthread
