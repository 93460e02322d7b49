#!/usr/bin/env bash
# Starts the web application (011) on 127.0.0.1: builds it if needed, copies its web root into a run
# folder, then runs the stand-in map server, the SMTP stand-in, fastcgi-mono-server4 and nginx, prints
# the address and stops them all on Ctrl-C (or TERM).
#   ./start.sh [port]
# Settings (environment): BRALEVIA_RUN      run folder (default: a new temporary folder; a folder of an
#                                           earlier start keeps its Web.config and App_Data),
#                         MAPSERVER_PORT    port of the stand-in map server (default: a free port);
#                         its address replaces http://127.0.0.1:8091 in the copy of App_Data/metadata.xml.
# In the copy, mails (bug reports) go to App_Data/mail (through the SMTP stand-in on a free port) and
# profiles to App_Data/profiles.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
WEB=$ROOT/quanelin.Core3.Web.bralevia.CoreServices
# The extensions (014) reference 011 and build into its bin: building them builds both.
EXT=$ROOT/quanelin.Core3.Web.bralevia.Extension
DLL=$WEB/src/bin/quanelin.Core3.Web.bralevia.Extension.dll
freeport() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

PORT=${1:-$(freeport)}
FCGI_PORT=$(freeport)
MAPSERVER_PORT=${MAPSERVER_PORT:-$(freeport)}
SMTP_PORT=$(freeport)
RUN=${BRALEVIA_RUN:-$(mktemp -d)}

# Build when the web assembly is missing or older than a source or project file.
if [ ! -f "$DLL" ] || [ -n "$(find "$ROOT" -path "$ROOT/tests" -prune -o \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL" -print -quit)" ]; then
    dotnet build "$EXT/quanelin.Core3.Web.bralevia.Extension.csproj" -nologo -v q
fi

mkdir -p "$RUN/logs" "$RUN/tmp"
MAPSERVER=http://127.0.0.1:8091
if [ -f "$RUN/web/Web.config" ]; then
    # An earlier start's copy: its Web.config and App_Data keep what the screens saved, the rest is refreshed.
    for f in "$WEB"/src/*; do
        case ${f##*/} in Web.config|App_Data) ;; *) rm -rf "$RUN/web/${f##*/}"; cp -r "$f" "$RUN/web/" ;; esac
    done
    MAPSERVER=$(cat "$RUN/mapserver.address")
else
    cp -r "$WEB/src" "$RUN/web"
fi
mkdir -p "$RUN/web/App_Data/mail" "$RUN/web/App_Data/profiles" "$RUN/web/App_Data/logs" "$RUN/web/App_Data/reports"
sed -i "s#$MAPSERVER#http://127.0.0.1:$MAPSERVER_PORT#g" "$RUN/web/App_Data/metadata.xml"
echo "http://127.0.0.1:$MAPSERVER_PORT" > "$RUN/mapserver.address"
# The pickup directory must be an absolute path.
sed -i -e "s#pickupDirectoryLocation=\"[^\"]*\"#pickupDirectoryLocation=\"$RUN/web/App_Data/mail\"#" \
    -e "s#<network host=\"127.0.0.1\" port=\"[0-9]*\"#<network host=\"127.0.0.1\" port=\"$SMTP_PORT\"#" "$RUN/web/Web.config"
# Statistics: Log Parser (stand-in) reads the W3C log nginx writes, which starts with its #Fields header.
sed -i -e "s#\"Statistics.LogparserPath\" value=\"[^\"]*\"#\"Statistics.LogparserPath\" value=\"$ROOT/stubs/LogParser/logparser.py\"#" \
    -e "s#\"Statistics.LogfilePathPattern\" value=\"[^\"]*\"#\"Statistics.LogfilePathPattern\" value=\"$RUN/logs/access_w3c*.log\"#" "$RUN/web/Web.config"
[ -s "$RUN/logs/access_w3c.log" ] || grep "^#   #" "$ROOT/stubs/LogParser/nginx-w3c.conf" | cut -c5- > "$RUN/logs/access_w3c.log"

cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/logs/nginx-error.log;
worker_processes 1;
events { worker_connections 64; }
http {
    include $ROOT/stubs/LogParser/nginx-w3c.conf;
    access_log $RUN/logs/access_w3c.log w3c;
    client_body_temp_path $RUN/tmp/body;
    fastcgi_temp_path $RUN/tmp/fastcgi;
    proxy_temp_path $RUN/tmp/proxy;
    uwsgi_temp_path $RUN/tmp/uwsgi;
    scgi_temp_path $RUN/tmp/scgi;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$PORT;
        root $RUN/web;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

PIDS=()
stop() { trap - INT TERM EXIT; kill "${PIDS[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop INT TERM EXIT

python3 "$ROOT/stubs/MapServer/mapserver.py" "$MAPSERVER_PORT" > "$RUN/logs/mapserver.log" 2>&1 &
PIDS+=($!)
python3 "$ROOT/stubs/SmtpPickup/smtp_pickup.py" "$SMTP_PORT" "$RUN/web/App_Data/mail" > "$RUN/logs/smtp.log" 2>&1 &
PIDS+=($!)
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$RUN/web/" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/logs/fastcgi.log" 2>&1 &
PIDS+=($!)
nginx -c "$RUN/nginx.conf" > "$RUN/logs/nginx.log" 2>&1 &
PIDS+=($!)

echo "bralevia: http://127.0.0.1:$PORT/ (map server http://127.0.0.1:$MAPSERVER_PORT/, run folder $RUN; Ctrl-C stops)"
# Runs until one of them ends or the script is stopped.
wait -n
