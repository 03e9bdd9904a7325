#!/bin/sh
# Builds everything and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
    echo "Mono is missing: apt-get update && apt-get install -y mono-complete" >&2
    exit 1
fi
./install-certificate.sh 8443
dotnet build src/CDDataService.csproj
dotnet build tests/CDDataService.Tests/CDDataService.Tests.csproj
export PATH="$PWD/stubs:$PATH" NETSH_STATE="$(mktemp)"
cd src/bin/Debug/net48
sleep 120 | mono CDDataService.exe > serve.log 2>&1 &
server=$!
sleep 8
C="curl -s -k -u cduser:cdpassword https://localhost:8443/CDDataService"
J="Content-Type: application/json"
passed=0; failed=0
check() { if echo "$2" | grep -q "$3"; then passed=$((passed+1)); else failed=$((failed+1)); echo "FAIL $1: $2"; fi; }
check "filter with or" "$($C/Items?\$filter=Price%20gt%205%20or%20Name%20eq%20%27Pen%27)" '"Pen".*"Book".*"Lamp"'
check "create" "$($C/Items -X POST -H "$J" -d '{"Id":9,"Name":"Cup","Price":3}' -w %{http_code})" '201$'
check "update" "$($C/Items\(9\) -X PUT -H "$J" -d '{"Price":4}' -w %{http_code})" '204$'
check "read" "$($C/Items\(9\))" '"Price":4'
check "broken body" "$($C/Items -X POST -H "$J" -d '{"Id":')" '^{"error"'
check "jsonp" "$($C/Items\(2\)?\$callback=cb)" '^cb({"d":{"Id":2,.*})$'
check "unknown set" "$($C/Nope -w %{http_code})" '404$'
kill $server || true
sleep 2
# The xunit tests, one a job: hosting, machine preparation, certificate, data, crypto, behaviors.
cd ../../../../tests/CDDataService.Tests/bin/Debug/net48
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe CDDataService.Tests.dll -parallel none > xunit.log 2>&1 || true
grep -v '^Ok.$' xunit.log
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' xunit.log || echo "Total: 0, Errors: 1, Failed: 0")
total=$(echo "$summary" | cut -d' ' -f2 | tr -d ,); errors=$(echo "$summary" | cut -d' ' -f4 | tr -d ,); xfailed=$(echo "$summary" | cut -d' ' -f6)
passed=$((passed+total-errors-xfailed)); failed=$((failed+errors+xfailed))
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
