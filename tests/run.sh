#!/usr/bin/env bash
# Builds the extension, its stand-ins and the tests, then runs the tests under Mono on a virtual
# display of their own (Windows Forms' clipboard, data formats and message boxes need one).
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp) xlog=$(mktemp) number=$(mktemp)
# Xvfb takes a free display and writes its number when it accepts connections; one that has
# already gone again is started anew.
for try in 1 2 3; do
	: > "$number"
	Xvfb -displayfd 3 -nolisten tcp 3> "$number" 2>> "$xlog" &
	xvfb=$!
	while kill -0 "$xvfb" 2> /dev/null && [ ! -s "$number" ]; do sleep 0.1; done
	sleep 0.5
	kill -0 "$xvfb" 2> /dev/null && break
done
trap 'kill "$xvfb" 2> /dev/null; rm -f "$log" "$xlog" "$number"' EXIT
DISPLAY=":$(cat "$number")" mono "$runner" tests/bin/Debug/net48/Tinker.AirMount.Tests.dll "$@" 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
	while read -r total errors failed skipped; do
		echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
	done
if [ "$status" != 0 ]; then
	kill -0 "$xvfb" 2> /dev/null || echo "Xvfb (display :$(cat "$number")) is no longer running."
	sed 's/^/Xvfb: /' "$xlog"
fi
exit "$status"
