#!/usr/bin/env bash
# Starts one program with the stand-ins it needs: service | updater | bs_auth.
#   service  the sync service (DentrixDesktop), its settings (DentrixDesktop.dll.config) pointed at the API
#            stand-in; it gets its credentials from BS_Auth, whose link dialog shows on Xvfb :99
#            (approve it with: DISPLAY=:99 xdotool search --name "Confirm Server Link"
#            windowfocus --sync key Return).
#   updater  the updater (SellaVo), its AppOptions pointed at the update server stand-in.
#   bs_auth  BS_Auth under Mono on Xvfb :99, waiting on its pipe.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
dotnet build "$top/DentrixSync.sln" -nologo -v q >/dev/null
bash "$here/start-stubs.sh"
source "${DENTRIX_STUB_RUN:-/tmp/dentrix-stub}/env"
case "${1:-}" in
  service)
    out=$top/DentrixDesktop/bin/Debug/net10.0
    cat >"$out/DentrixDesktop.dll.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <configSections>
    <sectionGroup name="applicationSettings" type="System.Configuration.ApplicationSettingsGroup, System.Configuration.ConfigurationManager, Version=10.0.0.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51">
      <section name="ZenleRix.Properties.Settings" type="System.Configuration.ClientSettingsSection, System.Configuration.ConfigurationManager, Version=10.0.0.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51" />
    </sectionGroup>
  </configSections>
  <applicationSettings>
    <ZenleRix.Properties.Settings>
      <setting name="apiBaseUrl" serializeAs="String">
        <value>$DENTRIX_API_URL/api/v1/selnevik/</value>
      </setting>
      <setting name="versionUrl" serializeAs="String">
        <value>$DENTRIX_API_URL/files/service/update-via-msi/version.txt</value>
      </setting>
      <setting name="webSocketUrl" serializeAs="String">
        <value>${DENTRIX_API_URL/http/ws}/cable</value>
      </setting>
    </ZenleRix.Properties.Settings>
  </applicationSettings>
</configuration>
CONFIG
    cd "$out" && exec dotnet DentrixDesktop.dll ;;
  updater)
    export SellaVo__AwsS3BaseUrl=$DENTRIX_API_URL/files/ SellaVo__TeamCareApiBaseUrl=$DENTRIX_API_URL/api/v1/teamcare/
    cd "$top/SellaVo/bin/Debug/net10.0" && exec dotnet SellaVo.dll ;;
  bs_auth)
    exec BS_Auth ;;
  *)
    echo "usage: $0 service|updater|bs_auth" >&2
    exit 2 ;;
esac
