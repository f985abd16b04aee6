#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, loads db/schema.sql, builds all projects and runs both test suites.
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb)
command -v xauth >/dev/null || need+=(xauth)
command -v mariadbd >/dev/null || need+=(mariadb-server)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# Table names and aliases ignore case, as on the Windows servers the program is written for.
conf=/etc/mysql/mariadb.conf.d/99-melrolia.cnf
if ! grep -qs '^lower_case_table_names=1' "$conf"; then
  printf '[mysqld]\nlower_case_table_names=1\n' > "$conf"
  service mariadb restart >/dev/null
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mysql < db/schema.sql

dotnet build stubs/DevExpress/DevExpress.csproj -nologo -v q -clp:NoSummary
dotnet build 001_RalveDor/RalveDor.csproj -nologo -v q -clp:NoSummary
dotnet build 002_MelroliaMobileGateway/MelroliaMobileGateway.csproj -nologo -v q -clp:NoSummary
dotnet build tests/RalveDor.Tests/RalveDor.Tests.csproj -nologo -v q -clp:NoSummary
dotnet build tests/MelroliaMobileGateway.Tests/MelroliaMobileGateway.Tests.csproj -nologo -v q -clp:NoSummary

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
log=$(mktemp -d)
status=0
MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/RalveDor.Tests/bin/Debug/net48/RalveDor.Tests.dll 2>&1 | tee "$log/desktop.txt" || status=1
dotnet test tests/MelroliaMobileGateway.Tests/MelroliaMobileGateway.Tests.csproj --no-build -nologo \
  2>&1 | tee "$log/gateway.txt" || status=1

# One closing line for both suites: "N passed, N failed".
read -r dt df de < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \3 \2/p' "$log/desktop.txt" | tail -1)
read -r gp gf < <(sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 \1/p' "$log/gateway.txt" | tail -1)
passed=$(( ${dt:-0} - ${df:-0} + ${gp:-0} )); failed=$(( ${df:-0} + ${de:-0} + ${gf:-0} ))
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] || status=1
exit $status
