#!/bin/bash
# Starts MariaDB, the SQL Server stand-in (stubs/SqlServer) and then the Velocity Edge service (VeltaTor.exe) under mono-service:
# Debian's Mono plays the Windows service control manager. Stop the service with: kill $(cat 001_VeltaTor/bin/Debug/net48/EdgeService.lock)
set -e
cd "$(dirname "$0")"
bash stubs/SqlServer/start.sh
# Mono's SqlClient signs in with Integrated Security through GSSAPI; gss-ntlmssp takes its account from this file
export NTLM_USER_FILE="$(pwd)/stubs/SqlServer/ntlm_user_file"
cd 001_VeltaTor/bin/Debug/net48
# mono-service.exe runs from beside VeltaTor.exe, so that the service's Application.ExecutablePath (where it keeps EdgeLogs) is its own folder
cp "$(dirname "$(dirname "$(command -v mono)")")/lib/mono/4.5/mono-service.exe" .
mono mono-service.exe -l:EdgeService.lock -d:. -m:EdgeService VeltaTor.exe </dev/null >/dev/null 2>&1 &
