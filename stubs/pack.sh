#!/usr/bin/env bash
# Stand-in for the release step that appends the installer engine's core to setup.exe: builds the
# stand-in core (stubs/core) and writes setup.exe, the core, the metadata JSON, its length as an
# 8-byte little-endian integer and the magic that PackageOperations.Read looks for.
# Usage: stubs/pack.sh SETUP_EXE OUT_EXE VERSION [--test-variant]
set -euo pipefail
setup=$1 out=$2 version=$3
variant=false
if [ "${4:-}" = --test-variant ]; then variant=true; fi
here=$(cd "$(dirname "$0")" && pwd)
magic=$(sed -n 's/.*const string MagicText = "\(.*\)";.*/\1/p' "$here/../src/PackageOperations.cs")
dotnet build "$here/core/Syvonex.Setup.Core.csproj" -c Release -nologo -v q -p:AppId=Syvonex -p:AppVersion="$version" >&2
core=$here/core/bin/Release/net48/syvonex-setup-core.exe
files=$(find "$here/core/app" -type f | wc -l)
json=$(printf '{"formatVersion":1,"appId":"Syvonex","appVersion":"%s","payloadOffset":%d,"payloadLength":%d,"payloadSha256":"%s","expectedFileCount":%d,"languages":["zh","en","ko"],"testVariant":%s}' \
    "$version" "$(stat -c %s "$setup")" "$(stat -c %s "$core")" "$(sha256sum "$core" | cut -d' ' -f1)" "$files" "$variant")
length=$(printf '%s' "$json" | wc -c)
{
    cat "$setup" "$core"
    printf '%s' "$json"
    for i in 0 1 2 3 4 5 6 7; do printf "\\x$(printf %02x $(( (length >> (8 * i)) & 255 )))"; done
    printf '%s' "$magic"
} > "$out"
