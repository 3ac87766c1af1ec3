#!/usr/bin/env bash
# Starts FloraSetup under Mono with the stand-ins of stubs/ (see README): builds the setup and the
# stand-ins, serves release ${FLORA_RELEASE:-0.5.0} on 127.0.0.1, and passes its arguments on to
# FloraSetup.exe (or to the setup named by FLORA_SETUP, such as an installed uninstall.exe).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
version=${FLORA_RELEASE:-0.5.0}
port=${FLORA_PORT:-8765}

dotnet build "$here/src/FloraSetup.csproj" -nologo -v q
dotnet build "$here/stubs/WScript/WScript.csproj" -nologo -v q -o "$here/stubs/out/WScript"
"$here/stubs/release.sh" "$version" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 240); do
    python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/flora-$version.tar.gz', timeout=1)" 2>/dev/null && break
    sleep 0.5
done

export MONO_PATH="$here/stubs/out/WScript${MONO_PATH:+:$MONO_PATH}"
export ComSpec="$here/stubs/cmd"
export PATH="$here/stubs:$PATH"
mono "${FLORA_SETUP:-$here/src/bin/Debug/net48/FloraSetup.exe}" "$@"
