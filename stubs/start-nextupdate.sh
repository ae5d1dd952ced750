#!/usr/bin/env bash
# Avvia quanto serve a NextUpdate qui: MariaDB con lo stand-in di SQL Server e i dati di esempio, lo
# stand-in del server degli aggiornamenti (porta ${UPDATE_PORT:-18080}), settings.dat accanto a
# NextUpdate.exe, un'installazione di esempio (install.log, SYSWREL.INI, sg_ver.ins) con i suoi percorsi
# nel registro, poi NextUpdate con il seriale di esempio. Gli argomenti passano a NextUpdate.exe
# (es. /silent). UPDATER_VERSION=1.1.0.0 fa offrire al server un updater piu' nuovo.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
cd "$here"
port=${UPDATE_PORT:-18080}
server="http://127.0.0.1:$port"
client=PelteMex.LiveUpdate.LiveUpdateClient/bin/Debug/net48
[ -f "$client/NextUpdate.exe" ] || dotnet build NextUpdate.slnx -v q -nologo

stubs/start-db.sh
mariadb liveupdate < stubs/UpdateServer/data/seed.sql
pkill -f "UpdateServerStandIn.exe $port" 2>/dev/null || true
nohup mono stubs/UpdateServer/bin/Debug/net48/UpdateServerStandIn.exe "$port" stubs/UpdateServer/data ${UPDATER_VERSION:-} \
    >/tmp/updateserver-standin.log 2>&1 &
for i in $(seq 30); do curl -s -o /dev/null "$server/" && break; sleep 0.5; done

mono stubs/SettingsTool/bin/Debug/net48/SettingsTool.exe "$client/settings.dat" "domain=$server" \
    vatCode=09876543210 "companyName=Rivenditore di Prova S.r.l." "address=Via Roma 1" zipCode=20100 city=Milano \
    province=MI "webSiteUrl=$server/" "companyLogoUrl=$server/files/logo.png"

sample=${NEXTUPDATE_SAMPLE:-$HOME/nextupdate-sample}
mkdir -p "$sample"
cp stubs/sample/install.log stubs/sample/SYSWREL.INI stubs/sample/sg_ver.ins "$sample/"
csharp -e "var k = @\"HKEY_CURRENT_USER\\Software\\pelteMex\\NextUpdate\\General\";
  Microsoft.Win32.Registry.SetValue(k, \"InstallLogPath\", \"$sample/install.log\");
  Microsoft.Win32.Registry.SetValue(k, \"BaseModulesIniPath\", \"$sample/SYSWREL.INI\");
  Microsoft.Win32.Registry.SetValue(k, \"GatewayIniPath\", \"$sample/sg_ver.ins\");"

cd "$client"
run=(env MONO_IOMAP=all mono NextUpdate.exe /u:12345678901 "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; else xvfb-run -a -s "-screen 0 1024x768x24" "${run[@]}"; fi
