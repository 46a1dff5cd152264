#!/usr/bin/env bash
# Builds and starts the stand-ins in the background on this machine: the CRM (HTTPS on
# 127.0.0.1:443 for sales-crm.example). Usage: bash stubs/up.sh CRM_DATA_FOLDER
# Prints the process ids to stop them with.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Crm/Crm.csproj -c Release -nologo -v q >&2
dotnet Crm/bin/Release/net10.0/Crm.dll "$1" run/crm.crt run/crm.key sample.json >run/crm.log 2>&1 & echo $!
for i in $(seq 1 60); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0; sleep 0.5
done
echo "CRM stand-in did not start; see stubs/run/crm.log" >&2; exit 1
