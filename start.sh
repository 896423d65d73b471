#!/usr/bin/env bash
# Builds the page and serves it on http://127.0.0.1:$PORT/ (8080) through nginx and
# fastcgi-mono-server4, over a fresh copy of stubs/farm.xml at $SHAREPOINT_FARM
# (work/<port>/farm.xml). NO_BUILD=1 skips the build. Ctrl-C stops both servers.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
work=$root/work/$port
mkdir -p "$work"
export SHAREPOINT_FARM=${SHAREPOINT_FARM:-$work/farm.xml}
cp "$root/stubs/farm.xml" "$SHAREPOINT_FARM"
[ -n "${NO_BUILD:-}" ] || dotnet build "$root/src" -nologo -v q
cat > "$work/nginx.conf" <<CONF
pid $work/nginx.pid;
error_log $work/nginx-error.log;
daemon off;
events {}
http {
  access_log off;
  client_body_temp_path $work/body;
  fastcgi_temp_path $work/fastcgi;
  server {
    listen 127.0.0.1:$port;
    root $root/src;
    # SharePoint's own icons are host art: one blank placeholder answers them all.
    location ^~ /_layouts/ { root $root/stubs; default_type image/png; try_files /blank.png =404; }
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1000));
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$root/src/" /socket=tcp:127.0.0.1:$((port + 1000)) &
mono_pid=$!
nginx -c "$work/nginx.conf" &
nginx_pid=$!
trap 'kill $mono_pid $nginx_pid 2>/dev/null; wait' EXIT INT TERM
echo "Serving http://127.0.0.1:$port/CopyAndMove.aspx (farm: $SHAREPOINT_FARM)"
wait
