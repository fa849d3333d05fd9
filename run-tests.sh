#!/usr/bin/env bash
# Builds the whole solution, then runs the tests under Mono with a virtual display (the tests open forms).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PelneNex.sln -nologo -v quiet
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/PelneNex.Tests/bin/Debug/net48/PelneNex.Tests.dll
