#!/usr/bin/env bash
# Stand-in for the release server. Usage: stubs/release.sh VERSION
# Builds release VERSION from the stand-in client (FloraClient.exe, a placeholder for each other
# file in ReleaseInfo.RequiredFiles, an appsettings.json), packs it as .tar.gz, writes release.json
# beside the built FloraSetup.exe, then serves the releases on 127.0.0.1:${FLORA_PORT:-8765}
# (or leaves it to a server already there).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
version=${1:?usage: release.sh VERSION}
port=${FLORA_PORT:-8765}
out=$here/out
pkg=$out/pkg-$version
archive=flora-$version.tar.gz

rm -rf "$pkg"
mkdir -p "$pkg" "$out/www"
dotnet build "$here/FloraClient/FloraClient.csproj" -nologo -v q -p:Version="$version" -o "$out/client-$version" >&2
cp "$out/client-$version/FloraClient.exe" "$pkg/"
for name in $(sed -n '/RequiredFiles =/,/};/p' "$here/../src/ReleaseInfo.cs" | grep -o '"[^"]*"' | tr -d '"'); do
    [ -e "$pkg/$name" ] || echo "Placeholder for $name of Flora Client $version" > "$pkg/$name"
done
printf '{\n  "release": "%s",\n  "language": "en"\n}\n' "$version" > "$pkg/appsettings.json"

tar -czf "$out/www/$archive.tmp" -C "$pkg" .
sha=$(sha256sum "$out/www/$archive.tmp" | cut -d' ' -f1)
printf '{ "version": "%s", "url": "http://127.0.0.1:%s/%s", "sha256": "%s" }\n' "$version" "$port" "$archive" "$sha" \
    > "$here/../src/bin/Debug/net48/release.json"
mv "$out/www/$archive.tmp" "$out/www/$archive"
echo "Release $version: $archive ($sha), release.json written" >&2

if python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 1)" 2>/dev/null; then
    echo "A server already answers on 127.0.0.1:$port; it serves $out/www" >&2
else
    exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out/www"
fi
