#!/usr/bin/env bash
# Builds the solution and runs every test, starting what the tests need first.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build Bravivia.sln -c Release
dotnet test Bravivia.sln -c Release --no-build
