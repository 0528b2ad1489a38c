#!/usr/bin/env bash
# Builds the page and the SQL Server stand-in, then starts the stand-in with the schema and the
# data files given, fastcgi-mono-server4 and nginx. Ctrl-C stops them all.
# Usage: bash start.sh [DATA.sql...]
set -e
root=$(cd "$(dirname "$0")" && pwd)
data=()
for file in "$@"; do data+=("$(realpath "$file")"); done
cd "$root"
dotnet build src/Backend.csproj -v q -nologo
dotnet build stubs/SqlServer -v q -nologo
mkdir -p run
trap 'kill 0' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll src/App_Data/schema.sql "${data[@]}" &
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 &
nginx -p "$root" -c nginx.conf -e stderr &
echo "Open http://127.0.0.1:8080/Default.aspx?user=NAME"
wait
