#!/usr/bin/env bash
# Sets up and starts the program as scripts/start.sh does, runs the xunit tests against it, stops it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
"$root/scripts/start.sh"
trap '"$root/scripts/stop.sh"' EXIT
dotnet test "$root/tests/LandeTo.Tests" -nologo
