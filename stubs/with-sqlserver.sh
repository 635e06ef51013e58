#!/usr/bin/env bash
# 用法：stubs/with-sqlserver.sh COMMAND...
# 启动 MariaDB（临时数据目录，库 dbo）与 SQL Server 的替身 stubs/SqlServer（127.0.0.1:1433），
# 经替身执行 src/*.sql，运行 COMMAND，然后停止二者，以 COMMAND 的退出码退出。
set -euo pipefail
shopt -s nullglob
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
tmp=$(mktemp -d)
pids=()
cleanup() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$tmp"; }
trap cleanup EXIT
mariadb-install-db --user=root --datadir="$tmp/db" --auth-root-authentication-method=normal >"$tmp/install.log" 2>&1
/usr/sbin/mariadbd --user=root --datadir="$tmp/db" --socket="$tmp/sock" --skip-networking >"$tmp/db.log" 2>&1 &
pids+=($!)
for _ in $(seq 100); do mariadb -S "$tmp/sock" -e 'CREATE DATABASE dbo' 2>/dev/null && break; sleep 0.2; done
dotnet build -nologo -v q "$here/SqlServer" -o "$tmp/bin" >/dev/null
MARIADB="Server=$tmp/sock;Protocol=Unix;User ID=root;Database=dbo;AllowUserVariables=true" \
    dotnet "$tmp/bin/SqlServer.dll" 1433 "$root"/src/*.sql &
pids+=($!)
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do
    kill -0 "${pids[1]}" 2>/dev/null || { echo "SQL Server stand-in did not start" >&2; exit 1; }
    sleep 0.2
done
"$@"
