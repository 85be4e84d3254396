#!/usr/bin/env bash
# Installs what is missing, then starts MariaDB on 127.0.0.1:3306 and the FTP server
# (pyftpdlib) on 127.0.0.1:21 in the background, with the database, user, password and FtpDir
# that src/settings.xml names, and loads db/schema.sql. Their data, logs and pid files are kept
# in $STATS_RUN (default /tmp/statsboxscores); the FTP server serves $STATS_RUN/ftp.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:/usr/sbin:/sbin"
run=${STATS_RUN:-/tmp/statsboxscores}
sock="$run/mysqld.sock"
setting() { sed -n "s:.*<$1>\(.*\)</$1>.*:\1:p" src/settings.xml; }
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 60); do "$@" >/dev/null 2>&1 && return 0; sleep 1; done; echo "servers.sh: gave up waiting for: $*" >&2; return 1; }

if ! command -v mariadbd >/dev/null || ! /usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server python3-pyftpdlib
fi
mkdir -p "$run"

if ! listening 3306; then
    [ -d "$run/mysql" ] || mariadb-install-db --user="$(id -un)" --datadir="$run/mysql" >"$run/install-db.log" 2>&1
    mariadbd --no-defaults --user="$(id -un)" --datadir="$run/mysql" --socket="$sock" \
        --pid-file="$run/mysqld.pid" --bind-address=127.0.0.1 --port=3306 >"$run/mysqld.log" 2>&1 &
    wait_for mariadb-admin --socket="$sock" ping --silent
fi

db=$(setting MySQLdb) user=$(setting MySQLUserid) pass=$(setting MySQLPassword)
mariadb --socket="$sock" <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pass';
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$pass';
GRANT ALL ON \`$db\`.* TO '$user'@'localhost', '$user'@'127.0.0.1';
SQL
mariadb --socket="$sock" "$db" <db/schema.sql

ftpdir=$(setting FtpDir)
mkdir -p "$run/ftp/$ftpdir/nhl" "$run/ftp/$ftpdir/nba"
if ! listening 21; then
    /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -d "$run/ftp" \
        -u "$(setting FtpUserid)" -P "$(setting FtpPassword)" >"$run/ftpd.log" 2>&1 &
    echo $! >"$run/ftpd.pid"
    wait_for listening 21
fi
echo "servers.sh: MariaDB on 127.0.0.1:3306 and FTP on 127.0.0.1:21, serving $run/ftp"
