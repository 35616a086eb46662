#!/usr/bin/env bash
# The project's test command: builds everything, starts the stand-in backend of stubs/, runs the tests
# with stubs/ first on PATH (the stand-in browser) and a temporary data folder, then stops the backend.
set -euo pipefail
cd "$(dirname "$0")/.."
export XDG_DATA_HOME="$(mktemp -d)"
backend=""
trap '[ -n "$backend" ] && kill "$backend"; rm -rf "$XDG_DATA_HOME"' EXIT

dotnet build src/Launcher.csproj
dotnet build stubs/Backend/Backend.csproj
dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll > "$XDG_DATA_HOME/backend.log" 2>&1 &
backend=$!
for _ in $(seq 100); do
  curl -sf -o /dev/null http://localhost:5080/launcher/news.json && break
  sleep 0.2
done

PATH="$PWD/stubs:$PATH" dotnet test tests/Launcher.Tests/Launcher.Tests.csproj
