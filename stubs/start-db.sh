#!/usr/bin/env bash
# Avvia MariaDB (se non gia' attivo), crea il database liveupdate con il suo utente, carica lo schema
# di 003 e avvia lo stand-in di SQL Server (stubs/SqlServer) su 127.0.0.1:${SQLSERVER_PORT:-14330}.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${SQLSERVER_PORT:-14330}
if ! mariadb-admin ping >/dev/null 2>&1; then
    (service mariadb start || service mysql start) >/dev/null 2>&1 || (mysqld_safe >/dev/null 2>&1 &)
    for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS liveupdate CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'liveupdate'@'localhost' IDENTIFIED BY 'liveupdate';
  GRANT ALL ON liveupdate.* TO 'liveupdate'@'localhost';"
mariadb liveupdate < PelteMex.LiveUpdate.DataAccess/sql/schema.sql
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
    nohup mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe "$port" \
        "Server=localhost;Port=3306;User ID=liveupdate;Password=liveupdate;Database=liveupdate;AllowUserVariables=true" \
        >/tmp/sqlserver-standin.log 2>&1 &
    for i in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.5; done
fi
echo "MariaDB e stand-in SQL Server pronti su 127.0.0.1:$port"
