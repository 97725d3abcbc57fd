#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, then runs the tests under Mono in Xvfb.
set -eu
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v quiet
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
summary=$(mktemp)
set +e
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow | tee "$summary"
rc=${PIPESTATUS[0]}
set -e
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$summary" \
  | awk -F'[:,] *' '{ printf "%d passed, %d failed, %d skipped\n", $2 - $4 - $6 - $8, $4 + $6, $8 }'
exit "$rc"
