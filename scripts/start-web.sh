#!/bin/bash
# Starts the web console: fastcgi-mono-server4 serving WwwConf/ on a local FastCGI socket, and nginx
# on 127.0.0.1:8080 handing .aspx requests to it and serving the static files itself.
# Build first (dotnet build BackEnd/BackEnd.csproj copies BackEnd into WwwConf/bin). Stops both on exit.
# WEB_PORT and FCGI_PORT change the two ports, WEB_SITE the site folder (tests use their own).
set -e
unset MONO_IOMAP  # it turns the Telerik code's path separators into backslashes in URLs
SITE="${WEB_SITE:-$(cd "$(dirname "$0")/../WwwConf" && pwd)}"
WEB_PORT="${WEB_PORT:-8080}"
FCGI_PORT="${FCGI_PORT:-9000}"
RUN="$(mktemp -d /tmp/start-web.XXXXXX)"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events { worker_connections 64; }
http {
  include /etc/nginx/mime.types;
  access_log $RUN/access.log;
  client_body_temp_path $RUN;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $SITE;
    index default.aspx;
    location ~ /(bin|xml|Strings)/ { deny all; }
    location ~ \.(aspx|ashx|axd|asmx)$ {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
FCGI_PID=$!
nginx -c "$RUN/nginx.conf" &
NGINX_PID=$!
trap 'kill $NGINX_PID $FCGI_PID 2>/dev/null; wait 2>/dev/null; rm -rf "$RUN"' EXIT INT TERM
echo "Web console on http://127.0.0.1:$WEB_PORT/ (logs in $RUN)"
wait
