#!/usr/bin/env bash
# Builds the service and starts it under mono-service, working directory run/.
# The log is "run/C:\Hazel\Logs\HazelWebAccessService Service V1117 <date> <hour>Hrs Log.txt".
# Stop: kill $(cat run/service.lock)
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/HazelWebAccessService.csproj -nologo -v q
bin="$PWD/src/bin/Debug/net48"
mkdir -p run
cp "$bin/Images/Blank.jpg" 'run/C:\Program Files\Hazel\Images\ProductID\Blank.jpg'
mono-service -d:"$PWD/run" -l:"$PWD/run/service.lock" "$bin/HazelWebAccessService.exe"
echo "service started; log in run/, stop with: kill \$(cat run/service.lock)"
