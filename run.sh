#!/usr/bin/env bash
# Builds and starts the service: the stand-ins of stubs/, fastcgi-mono-server4 on src/ and nginx on
# 127.0.0.1:8091, until stopped (Ctrl-C or SIGTERM stops all three).
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=$root/.run
mkdir -p "$run"

missing=""
for cmd in mono:mono-complete fastcgi-mono-server4:mono-fastcgi-server4 nginx:nginx-light; do
  command -v "${cmd%%:*}" >/dev/null 2>&1 || [ -x "/usr/sbin/${cmd%%:*}" ] || missing="$missing ${cmd#*:}"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build src/MemberService.csproj -nologo -v q
dotnet build stubs/Stubs.csproj -nologo -v q -o "$run/stubs"

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  server {
    listen 127.0.0.1:8091;
    root $root/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:9091;
    }
  }
}
CONF

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 0' INT TERM

dotnet "$run/stubs/Stubs.dll" & pids+=($!)
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9091 > "$run/fastcgi.log" 2>&1 & pids+=($!)
/usr/sbin/nginx -c "$run/nginx.conf" & pids+=($!)
echo "service: http://127.0.0.1:8091/MemberService.asmx"
wait
