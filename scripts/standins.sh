#!/usr/bin/env bash
# Starts the stand-ins in the background (source this file): the SQL Server stand-in with its
# catalogs in $1/data. Their process ids go to $1/standins.pids.
state="$1"
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
mkdir -p "$state/data"
dotnet build "$root/stubs/SqlServer/SqlServer.csproj" -nologo -v q >/dev/null
mono "$root/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" "$state/data" "$root/src/Database/Hazel.sql" >"$state/sqlserver.log" 2>&1 &
echo $! >"$state/standins.pids"
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
