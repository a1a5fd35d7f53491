#!/bin/sh
# Creates the Velocity database in MariaDB (schema, procedures, seed rows; with --sample the sample rows too), the account
# the SQL Server stand-in signs in with, and the registry values (Mono's registry emulation) that point the service and
# VelocityToEdge at it. Starts MariaDB unless it is running already.
set -e
cd "$(dirname "$0")"
mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "DROP DATABASE IF EXISTS Velocity; CREATE DATABASE Velocity CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS 'edge'@'127.0.0.1' IDENTIFIED BY 'edge'; GRANT ALL ON Velocity.* TO 'edge'@'127.0.0.1';
    GRANT SELECT ON mysql.proc TO 'edge'@'127.0.0.1';"
for file in schema.sql procedures.sql seed.sql; do
    mariadb Velocity < $file
done
if [ "$1" = "--sample" ]; then
    mariadb Velocity < sample-data.sql
fi
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torvodor Electronics\Velocity\Database", "Database", "Velocity"); Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torvodor Electronics\Velocity\Database", "ServerName", "localhost");'
