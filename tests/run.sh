#!/usr/bin/env bash
# Builds the solution and runs every test, starting what the tests need first: a MariaDB server
# on loopback with a data folder of its own, and the online-service stand-in (stubs/OnlineService).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
free_port() { python3 -c 'import socket;s=socket.socket();s.bind(("127.0.0.1",0));print(s.getsockname()[1])'; }

# The online-service stand-in on this network's loopback; only the tests know its test key.
start_service() {
  local port key; port=$(free_port); key=$(python3 -c 'import secrets;print(secrets.token_hex(16))')
  STUB_TEST_KEY="$key" dotnet stubs/OnlineService/bin/Release/net10.0/OnlineService.dll \
    --urls "http://127.0.0.1:$port" --data "$1/service" >"$1/service.log" 2>&1 &
  pids+=($!)
  for _ in $(seq 1 60); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.5; done
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null || { cat "$1/service.log" >&2; echo "The online-service stand-in did not start." >&2; exit 1; }
  export BRAVIVIA_SERVICE_URL="http://127.0.0.1:$port/" BRAVIVIA_TEST_SERVICE_KEY="$key"
}

# Second stage, inside the network namespace made below: the LAN tests with a stand-in and a
# program folder of their own.
if [ "${1:-}" = "--lan" ]; then
  pids=(); trap 'for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; pkill -f "$2/lan" 2>/dev/null || true' EXIT
  mkdir -p "$2/lan"; start_service "$2/lan"
  export XDG_DATA_HOME="$2/lan/home" BRAVIVIA_TEST_LAN_ADDRESS="$3"
  dotnet test Bravivia.sln -c Release --no-build --filter "Category=Lan"
  exit
fi
missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server mariadb-client)
command -v ip >/dev/null || missing+=(iproute2)
if [ ${#missing[@]} -gt 0 ]; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}" >/dev/null \
    || { apt-get update -q >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}" >/dev/null; }
fi
work=$(mktemp -d /tmp/bravivia-tests.XXXXXX)
pids=()
ns="bravivia-tests-$$"
cleanup() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  ip netns del "$ns" 2>/dev/null || true
  pkill -f "$work" 2>/dev/null || true  # database servers the tests started through LocalMySql
  wait 2>/dev/null || true; rm -rf "$work"
}
trap cleanup EXIT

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

start_service "$work"
# The program's own folder (DatabaseProfiles.Root) for the tests.
export XDG_DATA_HOME="$work/home"

dotnet test Bravivia.sln -c Release --no-build --filter "Category!=Lan"

# The LAN tests reach a private address only inside a network namespace of this run's own; the
# machine's own network is never used. Without the namespace the run fails.
ip netns add "$ns" || { echo "The LAN tests need a network namespace (ip netns add)." >&2; exit 1; }
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip link add lan0 type veth peer name lan1
ip netns exec "$ns" ip addr add 10.213.0.1/24 dev lan0
ip netns exec "$ns" ip link set lan0 up
ip netns exec "$ns" ip link set lan1 up
ip netns exec "$ns" bash "$0" --lan "$work" 10.213.0.1
