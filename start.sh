#!/usr/bin/env bash
# Starts the launcher here against the stand-ins in stubs/: bash start.sh VERSION
# The install folder, install/, lasts between runs; the patch server offers stubs/patch as VERSION.
set -euo pipefail
cd "$(dirname "$0")"
version=${1:?usage: bash start.sh VERSION}

dotnet build src/Prirevia.csproj -o install
mkdir -p install/runtime
cp stubs/game-client.sh install/runtime/otclient_gl_x64.exe
cp stubs/Prirevia.exe.config install/

python3 stubs/patch-server.py stubs/patch "$version" &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/8731) 2>/dev/null && break
    sleep 0.1
done

MONO_IOMAP=all mono install/Prirevia.exe
