#!/usr/bin/env bash
# Starts the SQL Server stand-in, fastcgi-mono-server4 (the site on :8080, the stand-ins on :8090) and nginx.
# Usage: scripts/start.sh [RUNDIR]   (default <repo>/run; pids, logs and data go there)
set -eu
export PATH=$PATH:/usr/sbin
repo=$(cd "$(dirname "$0")/.." && pwd)
run=${1:-$repo/run}
mkdir -p "$run" && run=$(cd "$run" && pwd)
bash "$repo/scripts/stop.sh" "$run"
for p in 1433 9000 8080 8090; do
    if (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null; then echo "start: port $p is in use (another run? stop it with scripts/stop.sh ITS_RUNDIR)" >&2; exit 1; fi
done
if [ ! -f "$repo/src/bin/Nature.dll" ] || [ ! -f "$repo/stubs/SqlServer/bin/SqlServer.exe" ]; then bash "$repo/scripts/build.sh"; fi
mkdir -p "$run/sql" "$run/bank" "$run/nginx"
rm -rf "$repo/stubs/web/App_Data" && ln -s "$run/bank" "$repo/stubs/web/App_Data"

launch() # name command...: starts it detached, logs to RUNDIR/name.log, pid in RUNDIR/name.pid
{
    local name=$1; shift
    setsid "$@" </dev/null >"$run/$name.log" 2>&1 &
    echo $! >"$run/$name.pid"
}
wait_port() # name port
{
    for _ in $(seq 600); do
        if (exec 3<>/dev/tcp/127.0.0.1/$2) 2>/dev/null; then return 0; fi
        if ! kill -0 "$(cat "$run/$1.pid")" 2>/dev/null; then break; fi
        sleep 0.2
    done
    echo "start: $1 did not listen on port $2; see $run/$1.log" >&2
    tail -n 20 "$run/$1.log" >&2
    bash "$repo/scripts/stop.sh" "$run"
    exit 1
}

cd "$repo"
launch sqlserver mono stubs/SqlServer/bin/SqlServer.exe "$run/sql" NatureDB=src/App_Data/NatureDB.sql NatureDB=stubs/NatureDB-admin.sql NatureBanks=stubs/NatureBanks.sql
wait_port sqlserver 1433
launch fastcgi env MONO_IOMAP=all fastcgi-mono-server4 "/applications=127.0.0.1:8080:/:$repo/src/,127.0.0.1:8090:/:$repo/stubs/web/" /socket=tcp:127.0.0.1:9000
wait_port fastcgi 9000
site() # port root
{
    cat <<CONF
    server {
        listen 127.0.0.1:$1;
        server_name 127.0.0.1;
        root $2;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:9000;
        }
    }
CONF
}
cat >"$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events { worker_connections 64; }
http {
    access_log $run/nginx/access.log;
    client_body_temp_path $run/nginx/body;
    fastcgi_temp_path $run/nginx/fastcgi;
    proxy_temp_path $run/nginx/proxy;
    client_max_body_size 200m;
    fastcgi_read_timeout 600s;
$(site 8080 "$repo/src"; site 8090 "$repo/stubs/web")
}
CONF
launch nginx nginx -e "$run/nginx/error.log" -p "$run/nginx" -c "$run/nginx.conf"
wait_port nginx 8080
wait_port nginx 8090
echo "http://127.0.0.1:8080/plugin/update.aspx"
