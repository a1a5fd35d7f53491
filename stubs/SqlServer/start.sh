#!/bin/bash
# Starts MariaDB and the SQL Server stand-in (this folder) unless they are running already.
set -e
cd "$(dirname "$0")"
mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start >/dev/null
if ! (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null; then
    nohup dotnet bin/Debug/net10.0/SqlServer.dll > SqlServer.log 2>&1 &
    for i in $(seq 50); do
        (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break
        sleep 0.2
    done
fi
