#!/usr/bin/env bash
# Serves the SharePoint connector's pages on loopback. The site is src/ (markup and web.config) with its assemblies in
# src/bin/ (dotnet build src/SharePointConnector.Uploaders.csproj). Mono's FastCGI server
# (Debian's mono-fastcgi-server4) runs the site and nginx (nginx-light) passes HTTP to it: Debian's
# xsp4 (mono-xsp4 4.2) does not start on Debian's Mono 6.8, whose Mono.Security lacks the TLS
# types it loads. Settings (SharePointSiteUrl, MeldaRixUrl, ...) come from the environment, else from
# src/web.config.
# Usage: serve.sh [PORT]   HTTP on 127.0.0.1:PORT (default 8007), FastCGI on PORT+1.
set -euo pipefail
site="$(cd "$(dirname "$0")/src" && pwd)"
port="${1:-8007}"
run="$(mktemp -d)"
cat > "$run/nginx.conf" <<EOF
daemon off;
user $(id -un);
worker_processes 1;
pid $run/nginx.pid;
error_log stderr;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  client_max_body_size 0;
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
fastcgi-mono-server4 /socket=tcp:127.0.0.1:$((port + 1)) /applications=/:"$site" &
fastcgi=$!
nginx -e stderr -c "$run/nginx.conf" &
nginx=$!
trap 'kill $nginx $fastcgi 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
wait -n
