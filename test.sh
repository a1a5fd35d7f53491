#!/bin/sh
# Builds the three assemblies, the stand-ins and the tests, then runs all tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build VeltaTor.slnx
mono "$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/VeltaTor.Tests/bin/Debug/net48/VeltaTor.Tests.dll
