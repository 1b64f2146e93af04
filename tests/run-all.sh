#!/usr/bin/env bash
# Builds every project of the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Mirivio.sln
dotnet test Mirivio.sln --no-build
# The Windows Forms viewer's tests: a net48 program run by Mono on a virtual X display.
xvfb-run -a mono tests/WinForms.Tests/bin/Debug/net48/WinForms.Tests.exe
