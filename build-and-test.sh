#!/usr/bin/env bash
# Compila le quattro parti, gli stand-in e i test, avvia MariaDB con lo stand-in di SQL Server,
# poi esegue i test sotto Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build NextUpdate.slnx -v q -nologo
stubs/start-db.sh
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
display=(); [ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)   # il test dell'avvio apre NextUpdate
(cd tests/bin/Debug/net48 && MONO_IOMAP=all "${display[@]}" mono "$runner" Tests.dll) | tee /tmp/nextupdate-tests.log
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E 'Total: [0-9]+' /tmp/nextupdate-tests.log | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - errors - skipped)) passed, $((failed + errors)) failed"
exit $rc
