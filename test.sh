#!/bin/bash
# Installs what is missing, builds the program and its tests, runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb
fi
dotnet build tests/light.Tests.csproj
runner="$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" tests/bin/Debug/net48/light.Tests.dll
