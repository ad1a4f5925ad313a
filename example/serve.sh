#!/bin/bash
# Starts the example site on 127.0.0.1: Debian's fastcgi-mono-server4 (FastCGI on port+1) behind nginx (HTTP on port).
# Usage: bash example/serve.sh [--detach] [site folder] [port]   (defaults: this folder, built first; 8080)
# Without --detach it stays in the foreground and stops both servers on Ctrl-C; with it, it leaves them running and
# their PIDs in <run folder>/fastcgi.pid and nginx.pid.
set -e
detach=; [ "$1" = --detach ] && { detach=1; shift; }
here=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${1:-$here}" && pwd); port=${2:-8080}
[ "$site" = "$here" ] && dotnet build "$here/EqExample.csproj" -nologo -v q | grep -E " error " || true
run=${TMPDIR:-/tmp}/eq-example-$port; mkdir -p "$run/tmp"
cat > "$run/nginx.conf" <<EOF
daemon off; master_process off; pid $run/nginx.pid.run; error_log $run/nginx.log;
events {}
http {
  access_log off; client_max_body_size 10m;
  client_body_temp_path $run/tmp; fastcgi_temp_path $run/tmp; proxy_temp_path $run/tmp; uwsgi_temp_path $run/tmp; scgi_temp_path $run/tmp;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
EOF
fastcgi-mono-server4 /applications=/:"$site/" /socket=tcp:127.0.0.1:$((port + 1)) > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" > "$run/nginx.out" 2>&1 &
echo $! > "$run/nginx.pid"
echo "Example site: http://127.0.0.1:$port/EasyQuery/<action> and http://127.0.0.1:$port/EqService.asmx/<method> (logs in $run)"
[ -n "$detach" ] && exit 0
trap 'kill $(cat "$run/fastcgi.pid") $(cat "$run/nginx.pid") 2>/dev/null' EXIT
wait
