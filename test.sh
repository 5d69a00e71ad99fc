#!/usr/bin/env bash
# Builds the library, the stand-ins and the tests, then runs the tests under Mono in a virtual X display.
# Prints the closing line "N passed, N failed"; exits non-zero when the build or a test fails.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build tests/Halfling.Tests -c Release -nologo -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
out=$(mktemp)
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" tests/Halfling.Tests/bin/Release/net48/Halfling.Tests.dll -noshadow "$@" 2>&1 | tee "$out"
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$out" | tail -n 1)
rm -f "$out"
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -z "$summary" ]; then
	echo "0 passed, 1 failed"
	exit 1
fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$((failed + errors))" -eq 0 ]
