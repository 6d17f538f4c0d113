#!/usr/bin/env bash
# Starts the program against the stand-ins on this machine: builds it, fills tools/ (tools.sh),
# builds the installer stand-in, starts the maker's-server stand-in on 127.0.0.1:8765 and runs the
# program under Mono with RENRAVEX_LICENSE_URL pointing at it. Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/Renravex/Renravex.csproj -nologo -v q
bash stubs/tools.sh src/Renravex/bin/Debug/net48/tools
mcs -nologo -out:stubs/data/RenravexSetup.exe stubs/setup/Setup.cs
python3 stubs/server.py 8765 & server=$!
trap 'kill $server' EXIT
sleep 0.5
RENRAVEX_LICENSE_URL=${RENRAVEX_LICENSE_URL:-http://127.0.0.1:8765/api.php} mono src/Renravex/bin/Debug/net48/Renravex.exe "$@"
