#!/usr/bin/env bash
# Starts the stand-in databases, as root, and loads each missing one (with --reload, each one
# again) from its plain SQL file:
# mariadb/*.sql into MariaDB (one database a file, named after it), firebird/*.sql into Firebird
# databases under /var/lib/firebird/3.0/data, named after the file, through the server.
set -euo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"

if ! mysqladmin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
for sql in "$HERE"/mariadb/*.sql; do
  [ -e "$sql" ] || continue
  db="$(basename "$sql" .sql)"
  [ "${1:-}" != --reload ] && mysql -e "USE \`$db\`" 2>/dev/null && continue
  mysql -e "DROP DATABASE IF EXISTS \`$db\`; CREATE DATABASE \`$db\`;"
  mysql "$db" < "$sql"
done

if ls "$HERE"/firebird/*.sql >/dev/null 2>&1; then
  if ! (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; then
    service firebird3.0 start >/dev/null
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 0.2; done
  fi
  # The server's SYSDBA password, made when its package was installed.
  . /etc/firebird/3.0/SYSDBA.password
  for sql in "$HERE"/firebird/*.sql; do
    db="/var/lib/firebird/3.0/data/$(basename "$sql" .sql).fdb"
    [ "${1:-}" != --reload ] && [ -e "$db" ] && continue
    rm -f "$db"
    { echo "CREATE DATABASE 'localhost:$db' USER '$ISC_USER' PASSWORD '$ISC_PASSWORD';"; cat "$sql"; } | isql-fb -q -b >/dev/null
  done
fi
