#!/usr/bin/env bash
# Installs what is missing, builds ElraLix, starts the stand-ins (stubs/), writes the enrollment
# with the connector stand-in and starts ElraLix's window under Mono; the stand-ins stop with it.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build src/ElraLix.csproj -c Release -nologo -v q
dotnet build stubs/Connector/Connector.csproj -c Release -nologo -v q
export NTLM_USER_FILE="$PWD/stubs/run/ntlm-users"
stubs=$(bash stubs/up.sh "$PWD/stubs/run/crm")
trap 'kill $stubs 2>/dev/null || true' EXIT
mono stubs/Connector/bin/Release/net48/Connector.exe stubs/sample.json
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :90 -screen 0 1280x1024x24 >/dev/null 2>&1 &
  export DISPLAY=:90; sleep 1; echo "No DISPLAY: the window opens on Xvfb display :90."
fi
mono src/bin/Release/net48/ElraLix.exe "$@"
