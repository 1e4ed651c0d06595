#!/bin/sh
# Builds the folder browser and serves src/UPV_folder_browser on http://127.0.0.1:PORT/ (default 8080)
# through nginx and Mono's ASP.NET FastCGI server (fastcgi-mono-server4 on PORT+1). Ctrl+C stops both.
set -e
cd "$(dirname "$0")"
PORT=${1:-8080}
FASTCGI=$((PORT + 1))
SITE=$PWD/src/UPV_folder_browser
RUN=$(mktemp -d)
dotnet build "$SITE" -v q -nologo
sed -e "s|@RUN@|$RUN|g; s|@PORT@|$PORT|g; s|@SITE@|$SITE|g; s|@FASTCGI@|$FASTCGI|g" nginx.conf > "$RUN/nginx.conf"
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FASTCGI &
FASTCGI_PID=$!
trap 'kill $FASTCGI_PID 2>/dev/null; rm -rf "$RUN"' EXIT INT TERM
echo "Serving the folder browser on http://127.0.0.1:$PORT/"
nginx -p "$RUN" -c "$RUN/nginx.conf"
