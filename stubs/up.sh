#!/usr/bin/env bash
# Builds and starts the stand-ins in the background on this machine: the CRM (HTTPS on
# 127.0.0.1:443 for sales-crm.example) and the SQL Server instance A2006 (browser on UDP
# 127.0.0.1:1434, TDS on 127.0.0.1:14330) with the sample books.
# Usage: bash stubs/up.sh CRM_DATA_FOLDER. Prints the process ids to stop them with.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Crm/Crm.csproj -c Release -nologo -v q >&2
dotnet build SqlServer/SqlServer.csproj -c Release -nologo -v q >&2
dotnet Crm/bin/Release/net10.0/Crm.dll "$1" /var/lib/elralix-stand-ins/crm.crt /var/lib/elralix-stand-ins/crm.key sample.json >run/crm.log 2>&1 & echo $!
dotnet SqlServer/bin/Release/net10.0/SqlServer.dll SqlServer/books run/books A2006 14330 >run/sql.log 2>&1 & echo $!
for port in 443 14330; do
  for i in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && continue 2; sleep 0.5; done
  echo "A stand-in did not start on port $port; see stubs/run/*.log" >&2; exit 1
done
