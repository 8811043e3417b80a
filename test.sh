#!/usr/bin/env bash
# Builds every project of the suite and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
for project in Jalmevik.csproj 003_g/example/example.csproj stubs/Stubs.csproj SMx.csproj tests/Jalmevik.Tests.csproj; do
	dotnet build "$project" -nologo -v q -clp:ErrorsOnly
done
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')"
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Jalmevik.Tests.dll | tee tests/bin/last-run.txt
status=${PIPESTATUS[0]}
set -e
summary="$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' tests/bin/last-run.txt | tail -1)"
read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit "$status"
