#!/usr/bin/env bash
# Builds everything and runs the tests against freshly started stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build HazelWebAccessService.slnx -nologo -v q
state="$(mktemp -d)"
source scripts/standins.sh "$state"
trap 'kill $(cat "$state/standins.pids") 2>/dev/null || true' EXIT
dotnet test HazelWebAccessService.slnx --no-build -nologo
