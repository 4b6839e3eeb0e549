#!/usr/bin/env bash
# Starts every stand-in the programs and tests need, and writes the settings that point at them
# to $DENTRIX_STUB_RUN/env (source it): the practice database (PostgreSQL behind the dialect
# proxy), the cloud API / update server stand-in on 127.0.0.1:$DENTRIX_API_PORT, Xvfb for
# BS_Auth's dialog, the Dentrix.API.dll stand-in and the Dentrix registry value BS_Auth reads,
# and stubs/bin (schtasks, the BS_Auth launcher, msiexec.exe) first on PATH. With
# DENTRIX_STUB_RESET=1 the database and the API's data start empty.
# Run it after the solution is built (BS_Auth's output folder receives Dentrix.API.dll).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
run=${DENTRIX_STUB_RUN:-/tmp/dentrix-stub}
api_port=${DENTRIX_API_PORT:-5080}
export DENTRIX_STUB_RUN=$run

need=()
for tool in psql:postgresql odbcinst:unixodbc mono:mono-devel Xvfb:xvfb xdotool:xdotool gcc:gcc python3:python3; do
  command -v "${tool%%:*}" >/dev/null || need+=("${tool#*:}")
done
[ -f /usr/lib/"$(gcc -dumpmachine 2>/dev/null || echo none)"/odbc/psqlodbcw.so ] || need+=(odbc-postgresql)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" postgresql odbc-postgresql >/dev/null
fi

mkdir -p "$run"
odbc=$(bash "$here/db/start-db.sh")

api_data=$run/api
if [ -f "$run/api.pid" ]; then kill "$(cat "$run/api.pid")" 2>/dev/null || true; sleep 0.5; fi
[ "${DENTRIX_STUB_RESET:-0}" = 1 ] && rm -rf "$api_data"
api_dll=$here/api/bin/Debug/net10.0/ApiStub.dll
[ -f "$api_dll" ] || dotnet build "$here/api/ApiStub.csproj" -v q -nologo >/dev/null
setsid nohup dotnet "$api_dll" --urls "http://127.0.0.1:$api_port" --data "$api_data" >"$run/api.log" 2>&1 &
echo $! >"$run/api.pid"
api=http://127.0.0.1:$api_port
for _ in $(seq 100); do (echo >/dev/tcp/127.0.0.1/"$api_port") 2>/dev/null && break; sleep 0.2; done
mkdir -p "$api_data/files/service/update-via-msi"
version_file=$api_data/files/service/update-via-msi/version.txt
[ -f "$version_file" ] || echo 1.0.0.0 >"$version_file"

if ! pgrep -x Xvfb >/dev/null; then
  setsid nohup Xvfb :99 -screen 0 1280x800x24 >"$run/xvfb.log" 2>&1 &
fi

bs_auth=$top/BS_Auth/bin/Debug/net48
if [ -d "$bs_auth" ]; then
  gcc -shared -fPIC -O2 -o "$bs_auth/Dentrix.API.dll" "$here/dentrix-api/dentrix_api.c"
  sed -i "s|key=\"ApiBaseUrl\" value=\"[^\"]*\"|key=\"ApiBaseUrl\" value=\"$api/api/v1/selnevik/\"|; s|key=\"KeyFilePath\" value=\"[^\"]*\"|key=\"KeyFilePath\" value=\"$run/dentrix.key\"|" "$bs_auth/BS_Auth.exe.config"
  reg="/etc/mono/registry/LocalMachine/software/dentrix dental systems, inc./dentrix/general"
  mkdir -p "$reg"
  printf '<values>\n<value name="ExePath"\ntype="string">%s/</value>\n</values>\n' "$bs_auth" >"$reg/values.xml"
fi

cat >"$run/env" <<ENV
export DENTRIX_STUB_RUN='$run'
export DENTRIX_ODBC='$odbc'
export DENTRIX_API_CONNECTION_STRING='$odbc'
export DENTRIX_API_URL='$api'
export DENTRIX_API_DATA='$api_data'
export DISPLAY=:99
export PATH='$here/bin':\$PATH
ENV
echo "stand-ins up: database $odbc; API $api (data in $api_data); settings in $run/env"
