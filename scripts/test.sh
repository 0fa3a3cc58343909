#!/usr/bin/env bash
# Builds everything and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build HazelWebAccessService.slnx -nologo -v q
dotnet test HazelWebAccessService.slnx --no-build -nologo
