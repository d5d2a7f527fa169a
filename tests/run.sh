#!/usr/bin/env bash
# Builds the solution and runs every test, starting what the tests need first:
# a MariaDB server on loopback with a data folder of its own.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
if ! command -v mariadbd >/dev/null; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server mariadb-client >/dev/null \
    || { apt-get update -q >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server mariadb-client >/dev/null; }
fi
work=$(mktemp -d /tmp/bravivia-tests.XXXXXX)
pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; wait 2>/dev/null || true; rm -rf "$work"; }
trap cleanup EXIT
free_port() { python3 -c 'import socket;s=socket.socket();s.bind(("127.0.0.1",0));print(s.getsockname()[1])'; }

# MariaDB for the MySQL tests.
port=$(free_port); user=$(id -un)
mariadb-install-db --no-defaults --datadir="$work/mysql" --user="$user" --auth-root-authentication-method=normal --skip-test-db >"$work/mysql-install.log" 2>&1
mariadbd --no-defaults --datadir="$work/mysql" --socket="$work/mysql.sock" --port="$port" --bind-address=127.0.0.1 \
  --skip-name-resolve --user="$user" --log-error="$work/mysql.log" --pid-file="$work/mysql.pid" &
pids+=($!)
for _ in $(seq 1 60); do mariadb-admin --no-defaults --socket="$work/mysql.sock" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
mariadb --no-defaults --socket="$work/mysql.sock" -uroot -e \
  "CREATE USER 'tests'@'127.0.0.1' IDENTIFIED BY 'tests-password'; GRANT ALL ON *.* TO 'tests'@'127.0.0.1' WITH GRANT OPTION;" \
  || { cat "$work/mysql.log" >&2; echo "MariaDB did not start." >&2; exit 1; }
export BRAVIVIA_TEST_MYSQL="Server=127.0.0.1;Port=$port;User ID=tests;Password=tests-password"

dotnet build Bravivia.sln -c Release
dotnet test Bravivia.sln -c Release --no-build
