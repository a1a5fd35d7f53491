#!/bin/bash
# Builds the three assemblies, the stand-ins and the tests, loads the Velocity database with its sample rows, starts MariaDB
# and the SQL Server stand-in, then runs all tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build VeltaTor.slnx
bash stubs/SqlServer/start.sh
bash db/setup.sh --sample
export NTLM_USER_FILE="$(pwd)/stubs/SqlServer/ntlm_user_file"
mono tests/VeltaTor.Tests/bin/Debug/net48/xunit.console.exe tests/VeltaTor.Tests/bin/Debug/net48/VeltaTor.Tests.dll -noshadow "$@"
