#!/bin/bash
# Starts the stand-in for SQL Server (stubs/SqlServer) and the PostgreSQL 15 under it, each only when it is not running.
# Idempotent: safe to run again and from several places at once. Log: /tmp/torralia-sqlserver.log
set -e
cd "$(dirname "$0")"
PORT=${TDS_PORT:-$(sed -n 's/.*"Port": *\([0-9]*\).*/\1/p' appsettings.json)}
PGCONN=${TDS_POSTGRES:-$(sed -n 's/.*"Postgres": *"\(.*\)".*/\1/p' appsettings.json)}
PGUSER=$(echo "$PGCONN" | sed -n 's/.*Username=\([^;]*\).*/\1/p')
PGPASS=$(echo "$PGCONN" | sed -n 's/.*Password=\([^;]*\).*/\1/p')
listening() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }

exec 9>/tmp/torralia-sqlserver.lock
flock 9

# apt may still be installing PostgreSQL
for i in $(seq 1 300); do
    which psql pg_ctlcluster >/dev/null 2>&1 && pg_lsclusters -h 2>/dev/null | grep -q '^15 *main' && break
    sleep 2
done
if ! listening 5432; then
    pg_ctlcluster 15 main start 9>&- || true
    for i in $(seq 1 60); do listening 5432 && break; sleep 1; done
fi
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<SQL
DO \$\$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$PGUSER') THEN
    CREATE ROLE $PGUSER LOGIN SUPERUSER PASSWORD '$PGPASS';
  END IF;
END \$\$;
SQL

if ! listening "$PORT"; then
    dotnet build -c Release -v q -nologo SqlServer.csproj >/tmp/torralia-sqlserver-build.log 2>&1 || { cat /tmp/torralia-sqlserver-build.log; exit 1; }
    setsid nohup dotnet bin/Release/net10.0/SqlServer.dll >>/tmp/torralia-sqlserver.log 2>&1 < /dev/null 9>&- &
    for i in $(seq 1 60); do listening "$PORT" && break; sleep 1; done
fi
listening "$PORT" || { echo "SQL Server stand-in did not start, see /tmp/torralia-sqlserver.log"; tail -20 /tmp/torralia-sqlserver.log; exit 1; }
echo "SQL Server stand-in on 127.0.0.1:$PORT"
