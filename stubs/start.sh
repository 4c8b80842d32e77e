#!/usr/bin/env bash
# Starts the stand-ins of this machine and waits until each answers: MariaDB in place of
# SQL Server (--sql-mode=MSSQL, database dbo, user app, schema src/sql) on 127.0.0.1:3307,
# and Azurite in place of Azure blob storage on 127.0.0.1:10000. Running it twice does no harm.
set -e
cd "$(dirname "$0")/.."
data=${DOMAIN_CLIENT_DATA:-/tmp/domain.client}
sql="mariadb --socket=$data/mysqld.sock"
mkdir -p "$data/blob"
if ! $sql -e "SELECT 1" >/dev/null 2>&1; then
  [ -d "$data/db/mysql" ] || mariadb-install-db --user=root --datadir="$data/db" >/dev/null
  nohup mariadbd --user=root --datadir="$data/db" --socket="$data/mysqld.sock" --bind-address=127.0.0.1 \
    --port=3307 --sql-mode=MSSQL >"$data/mariadb.log" 2>&1 &
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; then
  nohup azurite-blob --silent --disableTelemetry --skipApiVersionCheck --location "$data/blob" \
    --blobHost 127.0.0.1 --blobPort 10000 >"$data/azurite.log" 2>&1 &
fi
for i in $(seq 60); do
  $sql -e "SELECT 1" >/dev/null 2>&1 && (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break
  sleep 1
done
$sql -e "CREATE DATABASE IF NOT EXISTS dbo; CREATE USER IF NOT EXISTS app@localhost IDENTIFIED BY 'app'; GRANT ALL ON dbo.* TO app@localhost;"
$sql dbo < src/sql/W_ARCHIVO.sql
(exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null
