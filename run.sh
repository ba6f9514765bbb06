#!/bin/bash
# Builds the solution, lays out the stand-in SharePoint site and the stand-in document service
# under run/, and serves them on 127.0.0.1 through nginx and fastcgi-mono-server4.
#   ./run.sh        serve until Ctrl-C   (site on $PORT, default 8080; service on $PORT+1)
#   ./run.sh test   serve, run the tests, stop
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
SERVICE_PORT=$((PORT + 1))
RUN=$PWD/run
export MONO_IOMAP=all

dotnet build Norrevik.Dbxl.SharePoint.sln -nologo -v q

rm -rf "$RUN"
mkdir -p "$RUN/site/bin" "$RUN/service" "$RUN/nginx"
cp -r stubs/SharePoint/site/. "$RUN/site/"
(cd src/Layouts && find . -name '*.aspx' -exec cp --parents {} "$RUN/site/_layouts/" \;)
cp src/Elements.xml "$RUN/site/"
cp src/bin/Debug/net48/Norrevik.Dbxl.SharePoint.dll src/bin/Debug/net48/Microsoft.SharePoint.dll "$RUN/site/bin/"
cp -r stubs/DbxlService/. "$RUN/service/"
cat > "$RUN/nginx/nginx.conf" <<CONF
user root;
worker_processes 1;
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $RUN/nginx/body;
  fastcgi_temp_path $RUN/nginx/fastcgi;
  fastcgi_buffering off;
  server {
    listen 127.0.0.1:$PORT;
    location / { fastcgi_pass unix:$RUN/site.sock; include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO ""; fastcgi_param SCRIPT_FILENAME $RUN/site\$fastcgi_script_name; }
  }
  server {
    listen 127.0.0.1:$SERVICE_PORT;
    location / { fastcgi_pass unix:$RUN/service.sock; include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO ""; fastcgi_param SCRIPT_FILENAME $RUN/service\$fastcgi_script_name; }
  }
}
CONF

stop() {
  [ -f "$RUN/nginx/nginx.pid" ] && nginx -p "$RUN/nginx" -c "$RUN/nginx/nginx.conf" -s stop 2>/dev/null || true
  kill $SITE_PID $SERVICE_PID 2>/dev/null || true
  wait 2>/dev/null || true
}
trap stop EXIT
trap 'exit 130' INT TERM

fastcgi-mono-server4 --applications=/:"$RUN/site" --socket=unix:"$RUN/site.sock" > "$RUN/site.log" 2>&1 &
SITE_PID=$!
fastcgi-mono-server4 --applications=/:"$RUN/service" --socket=unix:"$RUN/service.sock" > "$RUN/service.log" 2>&1 &
SERVICE_PID=$!
for i in $(seq 50); do [ -S "$RUN/site.sock" ] && [ -S "$RUN/service.sock" ] && break; sleep 0.2; done
nginx -p "$RUN/nginx" -c "$RUN/nginx/nginx.conf"
for url in "http://127.0.0.1:$PORT/" "http://127.0.0.1:$SERVICE_PORT/DbxlDocumentService.asmx"; do
  curl -sf -o /dev/null --retry 30 --retry-connrefused --retry-delay 1 "$url" || { echo "not serving: $url"; tail -20 "$RUN"/*.log; exit 1; }
done

echo "Site:             http://127.0.0.1:$PORT/   (trace log: run/site.log, mail: run/site/App_Data/mail)"
echo "Document service: http://127.0.0.1:$SERVICE_PORT/   (documents: run/service/App_Data/documents.xml)"
if [ "$1" = test ]; then
  SITE_URL=http://127.0.0.1:$PORT SERVICE_URL=http://127.0.0.1:$SERVICE_PORT RUN_DIR=$RUN \
    dotnet test tests/Norrevik.Dbxl.SharePoint.Tests --no-build -nologo
else
  echo "Ctrl-C stops."
  wait $SITE_PID
fi
