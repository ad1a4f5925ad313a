# Database servers for the gate tests: MariaDB and PostgreSQL 15 on 127.0.0.1, each with its own data
# folder under one temporary folder, a test database and a user with a password.
# Source it (`. .ci/servers.sh`): it starts both (on 33061 and 54321, or the next free ports), exports the
# EQ_MYSQL_* and EQ_PG_* variables the tests read, and stops both by PID when the sourcing shell exits (its
# own trap on EXIT, unless the shell has one already: then call servers_stop from it, as .ci/run does).
# Installs mariadb-server when absent (as root). PostgreSQL runs as the user postgres when started by root.

EQ_DB_NAME=eqtest EQ_DB_USER=eqtest EQ_DB_PASSWORD=eqtest-pw
export EQ_MYSQL_HOST=127.0.0.1 EQ_MYSQL_PORT=${EQ_MYSQL_PORT:-33061} EQ_MYSQL_USER=$EQ_DB_USER EQ_MYSQL_PASSWORD=$EQ_DB_PASSWORD EQ_MYSQL_DATABASE=$EQ_DB_NAME
export EQ_PG_HOST=127.0.0.1 EQ_PG_PORT=${EQ_PG_PORT:-54321} EQ_PG_USER=$EQ_DB_USER EQ_PG_PASSWORD=$EQ_DB_PASSWORD EQ_PG_DATABASE=$EQ_DB_NAME
PG_BIN=/usr/lib/postgresql/15/bin

servers_stop() {
    local pid i
    [ -n "${EQ_MYSQL_PID:-}" ] && kill "$EQ_MYSQL_PID" 2>/dev/null
    [ -n "${EQ_PG_PID:-}" ] && kill -INT "$EQ_PG_PID" 2>/dev/null
    for pid in ${EQ_MYSQL_PID:-} ${EQ_PG_PID:-}; do
        for i in $(seq 60); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
    done
    [ -n "${EQ_SERVERS_DIR:-}" ] && rm -rf "$EQ_SERVERS_DIR"
    EQ_MYSQL_PID= EQ_PG_PID= EQ_SERVERS_DIR=
}

servers_wait() {  # servers_wait <what> <pid> <command...>: retries the command for up to 30 s while pid runs
    local what=$1 pid=$2 i; shift 2
    for i in $(seq 60); do
        "$@" >/dev/null 2>&1 && return 0
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.5
    done
    echo "servers: $what did not start (logs in $EQ_SERVERS_DIR)" >&2; return 1
}

servers_free_port() {  # the first port from $1 on that nothing listens on
    local port=$1
    while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
    echo "$port"
}

servers_start() {
    if ! command -v mariadbd >/dev/null; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends mariadb-server >/dev/null || return 1
    fi
    EQ_MYSQL_PORT=$(servers_free_port "$EQ_MYSQL_PORT") EQ_PG_PORT=$(servers_free_port "$EQ_PG_PORT")
    EQ_SERVERS_DIR=$(mktemp -d /tmp/eq-servers.XXXXXX) && chmod 755 "$EQ_SERVERS_DIR" || return 1
    [ -n "$(trap -p EXIT)" ] || trap servers_stop EXIT

    local my=$EQ_SERVERS_DIR/mysql
    mariadb-install-db --no-defaults --datadir="$my" --user="$(id -un)" --auth-root-authentication-method=socket >"$EQ_SERVERS_DIR/mysql-install.log" 2>&1 || { cat "$EQ_SERVERS_DIR/mysql-install.log" >&2; return 1; }
    mariadbd --no-defaults --datadir="$my" --socket="$my/mysqld.sock" --port="$EQ_MYSQL_PORT" --bind-address=127.0.0.1 \
        --user="$(id -un)" --pid-file="$my/mysqld.pid" --log-error="$EQ_SERVERS_DIR/mysql.log" >"$EQ_SERVERS_DIR/mysql.out" 2>&1 &
    EQ_MYSQL_PID=$!
    servers_wait MariaDB "$EQ_MYSQL_PID" mariadb-admin --no-defaults --socket="$my/mysqld.sock" -uroot ping || return 1
    mariadb --no-defaults --socket="$my/mysqld.sock" -uroot -e "CREATE DATABASE $EQ_DB_NAME;
        CREATE USER '$EQ_DB_USER'@'localhost' IDENTIFIED BY '$EQ_DB_PASSWORD'; GRANT ALL ON $EQ_DB_NAME.* TO '$EQ_DB_USER'@'localhost';
        CREATE USER '$EQ_DB_USER'@'%' IDENTIFIED BY '$EQ_DB_PASSWORD'; GRANT ALL ON $EQ_DB_NAME.* TO '$EQ_DB_USER'@'%';" || return 1

    local pg=$EQ_SERVERS_DIR/pg as=
    mkdir "$pg" || return 1
    if [ "$(id -u)" = 0 ]; then
        id postgres >/dev/null 2>&1 || useradd --system --no-create-home postgres || return 1
        chown postgres: "$pg"; as="setpriv --reuid=postgres --regid=postgres --init-groups"
    fi
    $as "$PG_BIN/initdb" -D "$pg" -U postgres --auth-local=trust --auth-host=scram-sha-256 --no-locale -E UTF8 >"$EQ_SERVERS_DIR/pg-init.log" 2>&1 || { cat "$EQ_SERVERS_DIR/pg-init.log" >&2; return 1; }
    $as "$PG_BIN/postgres" -D "$pg" -p "$EQ_PG_PORT" -k "$pg" -c listen_addresses=127.0.0.1 >"$EQ_SERVERS_DIR/pg.log" 2>&1 &
    EQ_PG_PID=$!
    servers_wait PostgreSQL "$EQ_PG_PID" psql -h "$pg" -p "$EQ_PG_PORT" -U postgres -c "SELECT 1" || return 1
    psql -q -h "$pg" -p "$EQ_PG_PORT" -U postgres -c "CREATE USER $EQ_DB_USER PASSWORD '$EQ_DB_PASSWORD'" \
        -c "CREATE DATABASE $EQ_DB_NAME OWNER $EQ_DB_USER" >/dev/null || return 1
}

servers_start || { servers_stop; false; }
