#!/bin/bash
# Starts the example web app: nginx on 127.0.0.1:$PORT -> fastcgi-mono-server4 on 127.0.0.1:$FCGI_PORT.
# Env: PORT (8080), FCGI_PORT (9000), SKIP_BUILD=1 to use the dll already in example/bin.
set -e
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
APP="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(dirname "$APP")"
RUN="$APP/.run/$PORT"
export MONO_IOMAP=all

if [ "$SKIP_BUILD" != "1" ]; then
  dotnet build "$ROOT/src/Elrevia.Data.Web.csproj" -c Release
  mkdir -p "$APP/bin"
  cp "$ROOT/src/bin/Release/net48/Elrevia.Data.Web.dll" "$APP/bin/"
fi

mkdir -p "$RUN"
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events { worker_connections 64; }
http {
  access_log $RUN/access.log;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  proxy_temp_path $RUN/proxy;
  uwsgi_temp_path $RUN/uwsgi;
  scgi_temp_path $RUN/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $APP;
    index Default.aspx;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      fastcgi_index Default.aspx;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_param QUERY_STRING \$query_string;
      fastcgi_param REQUEST_METHOD \$request_method;
      fastcgi_param CONTENT_TYPE \$content_type;
      fastcgi_param CONTENT_LENGTH \$content_length;
      fastcgi_param SCRIPT_NAME \$fastcgi_script_name;
      fastcgi_param REQUEST_URI \$request_uri;
      fastcgi_param DOCUMENT_URI \$document_uri;
      fastcgi_param DOCUMENT_ROOT \$document_root;
      fastcgi_param SERVER_PROTOCOL \$server_protocol;
      fastcgi_param SERVER_ADDR \$server_addr;
      fastcgi_param SERVER_PORT \$server_port;
      fastcgi_param SERVER_NAME \$server_name;
      fastcgi_param REMOTE_ADDR \$remote_addr;
      fastcgi_param HTTP_HOST \$http_host;
    }
  }
}
CONF

fastcgi-mono-server4 /applications=/:"$APP" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
FCGI=$!
nginx -c "$RUN/nginx.conf" -p "$RUN" -g 'daemon off;' &
NGINX=$!
trap 'kill $NGINX $FCGI 2>/dev/null; wait' INT TERM EXIT
echo "Serving $APP on http://127.0.0.1:$PORT/ (logs in $RUN)"
wait -n
