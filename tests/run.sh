#!/bin/bash
# Builds everything and runs the tests under Mono. The registry's machine hive, the home folder and
# the offer engine stand-in (stubs/offer_server.py, on a free loopback port) live in a folder of
# their own that is removed afterwards.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -c Release -nologo -v q
root=$(mktemp -d)
mkdir "$root/data"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -u stubs/offer_server.py "$port" "$root/data" > "$root/server.log" 2>&1 &
server=$!
trap 'kill $server; rm -rf "$root"' EXIT
export TEST_ROOT=$root OFFER_PORT=$port MONO_REGISTRY_PATH=$root/registry PATH=$PWD/stubs/bin:$PATH
cd tests/bin/Release/net48
HOME=$root mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests.dll -noshadow
