#!/usr/bin/env bash
# Starts or stops the MariaDB the tests use: Debian's mariadb-server on a private data folder,
# listening on 127.0.0.1 only. Settings (the tests read the same variables):
#   JALMEVIK_TEST_MYSQL           host:port            (default 127.0.0.1:3307)
#   JALMEVIK_TEST_MYSQL_USER      user the tests log in as (default jalmevik)
#   JALMEVIK_TEST_MYSQL_PASSWORD  its password          (default jalmevik)
#   JALMEVIK_MARIADB_DIR          data folder          (default /tmp/jalmevik-mariadb)
# Usage: .ci/mariadb.sh start|stop
set -euo pipefail
address="${JALMEVIK_TEST_MYSQL:-127.0.0.1:3307}"
host="${address%%:*}"
port="${address##*:}"
user="${JALMEVIK_TEST_MYSQL_USER:-jalmevik}"
password="${JALMEVIK_TEST_MYSQL_PASSWORD:-jalmevik}"
dir="${JALMEVIK_MARIADB_DIR:-/tmp/jalmevik-mariadb}"
socket="$dir/mysqld.sock"
client=(mariadb --no-defaults --socket="$socket" -uroot)

case "${1:-}" in
start)
	if [ ! -d "$dir/data/mysql" ]; then
		mkdir -p "$dir/data"
		mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$dir/data" \
			--auth-root-authentication-method=socket >"$dir/install.log" 2>&1
	fi
	mariadbd --no-defaults --user="$(id -un)" --datadir="$dir/data" --socket="$socket" \
		--pid-file="$dir/mysqld.pid" --bind-address="$host" --port="$port" \
		--lower-case-table-names=1 --character-set-server=utf8mb4 \
		--collation-server=utf8mb4_general_ci --log-error="$dir/error.log" >/dev/null 2>&1 &
	for _ in $(seq 1 60); do
		"${client[@]}" -e "select 1" >/dev/null 2>&1 && break
		sleep 0.5
	done
	"${client[@]}" <<SQL
drop user if exists ''@'localhost';
create user if not exists '$user'@'%' identified by '$password';
grant all privileges on *.* to '$user'@'%' with grant option;
create database if not exists jalmevik_test;
SQL
	echo "MariaDB up on $host:$port (data in $dir)"
	;;
stop)
	if [ -f "$dir/mysqld.pid" ]; then
		kill "$(cat "$dir/mysqld.pid")" 2>/dev/null || true
		for _ in $(seq 1 60); do [ -f "$dir/mysqld.pid" ] || break; sleep 0.5; done
	fi
	;;
*)
	echo "usage: $0 start|stop" >&2
	exit 2
	;;
esac
