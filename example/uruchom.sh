#!/usr/bin/env bash
# Runs one job of the example (zadanie | sesja | plik PATH) with what it needs: the payer-service
# stand-in on raporty/ (port 8443) and a mail sink on 127.0.0.1:2525, stopped when the job ends.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q --nologo Przyklad.csproj >/dev/null
dotnet build -v q --nologo ../stubs/SerwerPlatnika >/dev/null
python3 -m smtpd -n -c DebuggingServer 127.0.0.1:2525 &
smtp=$!
dotnet ../stubs/SerwerPlatnika/bin/Debug/net10.0/SerwerPlatnika.dll 8443 firma tajne 5250000000 raporty dobre &
serwer=$!
trap 'kill $smtp $serwer 2>/dev/null' EXIT
for i in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null && break; sleep 1; done
dotnet bin/Debug/net10.0/Przyklad.dll "$@"
sleep 1
