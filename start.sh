#!/usr/bin/env bash
# Installs what is missing, builds ElraLix and starts its window under Mono.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build src/ElraLix.csproj -c Release -nologo -v q
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :90 -screen 0 1280x1024x24 >/dev/null 2>&1 &
  export DISPLAY=:90; sleep 1; echo "No DISPLAY: the window opens on Xvfb display :90."
fi
exec mono src/bin/Release/net48/ElraLix.exe "$@"
