#!/usr/bin/env bash
# Builds the extension, its stand-ins and the tests, then runs the tests under Mono on a virtual
# display (Windows Forms' clipboard, data formats and message boxes need one).
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tinker.AirMount.Tests.dll "$@" 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
	while read -r total errors failed skipped; do
		echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
	done
rm -f "$log"
exit "$status"
