#!/usr/bin/env bash
# Builds every project of the suite and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# Smart's test needs an X display: a private Xvfb on a free display when none is set (the
# Maxpos tests start their own).
if [ -z "${DISPLAY:-}" ]; then
	n=99; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
	Xvfb :$n -screen 0 1024x768x24 >/dev/null 2>&1 &
	xvfb=$!
	trap 'kill $xvfb 2>/dev/null' EXIT
	export DISPLAY=:$n
fi
for project in Jalmevik.csproj 003_g/example/example.csproj stubs/Stubs.csproj stubs/TZBClient/TZBClient.csproj SMx.csproj Puma.csproj Maxpos.csproj Smart.csproj tests/Jalmevik.Tests.csproj; do
	dotnet build "$project" -nologo -v q -clp:ErrorsOnly
done
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')"
# The runner runs from tests/bin without app domains (-noappdomain): Mono 6.8 may hang aborting
# the timer thread when it unloads a test domain. The test classes run one after another
# (-parallel none): side by side, the ones that start Puma, MariaDB and Xvfb processes starve
# Mono's thread pool and time out. It also dies now and then at the runner's start
# (SIGSEGV): a run that ends without a summary is run again, and one that hangs after it is cut
# off by the timeout and judged by its summary. A whole run takes 12 to 15 minutes here, on a
# slow machine more: the timeout leaves it twice that.
cp -n "$packages/xunit.runner.console/2.9.3/tools/net48/"* tests/bin/
for attempt in 1 2 3; do
	set +e
	timeout -k 10 1800 mono tests/bin/xunit.console.exe tests/bin/Jalmevik.Tests.dll -noappdomain -parallel none | tee tests/bin/last-run.txt
	status=${PIPESTATUS[0]}
	set -e
	summary="$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' tests/bin/last-run.txt | tail -1 || true)"
	[ -n "$summary" ] && break
	echo "the test runner ended without a summary (exit $status)"
done
read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ -n "$summary" ] && [ "$((failed + errors))" -eq 0 ] && [ "$total" -gt 0 ]
