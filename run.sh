#!/usr/bin/env bash
# bash run.sh test: builds the launcher, runs --test, then --check-install against the stand-in
# update server (stubs/server.py), which is stopped whatever the result.
# bash run.sh start [LAUNCHER_VERSION]: builds, starts the stand-in server (offering that
# launcher version, 1.0.1 unless told another) and the launcher's window.
set -eu
cd "$(dirname "$0")"
dotnet build LunarLauncher.csproj -c Release -nologo -v q
exe=$PWD/bin/Release/net48/LunarLauncher.exe
if [ "${1:-}" = test ]; then mono "$exe" --test "$(mktemp -d)"; fi
rm -f build/server/manifest.json
python3 stubs/server.py "$exe" "${2:-1.0.1}" & server=$!
trap 'kill $server 2>/dev/null' EXIT
until [ -f build/server/manifest.json ]; do kill -0 $server; sleep 1; done
if [ "${1:-}" = test ]; then
    mono "$exe" --check-install "$(mktemp -d)" build/server/game.zip
else
    # A launcher that updates itself ends at once (killed) and is restarted by its helper; the
    # server stops so the restarted build does not update again, and the script waits for it.
    mono "$exe" || true
    kill $server
    while pgrep -f LunarLauncher.exe >/dev/null; do sleep 1; done
fi
