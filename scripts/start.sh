#!/usr/bin/env bash
# Starts the stand-ins (state in run/) and the service under mono-service, working directory run/.
# The log is "run/C:\Hazel\Logs\HazelWebAccessService Service V1117 <date> <hour>Hrs Log.txt".
# Stop: kill $(cat run/service.lock) $(cat run/standins.pids)
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/HazelWebAccessService.csproj -nologo -v q >/dev/null
bin="$PWD/src/bin/Debug/net48"
mkdir -p run
source scripts/standins.sh "$PWD/run"
cp "$bin/Images/Blank.jpg" 'run/C:\Program Files\Hazel\Images\ProductID\Blank.jpg'
mono-service -d:"$PWD/run" -l:"$PWD/run/service.lock" "$bin/HazelWebAccessService.exe"
echo "started; log in run/, stop with: kill \$(cat run/service.lock) \$(cat run/standins.pids)"
