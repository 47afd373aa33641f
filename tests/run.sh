#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono. The full output, the programs' log lines
# among it, goes to bin/tests.out; the runner's own lines are shown.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build CameraCapture.slnx -nologo -v q -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
MONO_IOMAP=all mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Client.Tests.dll -noshadow -nocolor > bin/tests.out 2>&1
status=$?
grep -A25 '\[FAIL\]' bin/tests.out
summary=$(grep -E '^\s+Client\.Tests\s+Total:' bin/tests.out)
echo "$summary"
if [[ $summary =~ Total:\ ([0-9]+),\ Errors:\ ([0-9]+),\ Failed:\ ([0-9]+),\ Skipped:\ ([0-9]+) ]]; then
  echo "tests: $((BASH_REMATCH[1] - BASH_REMATCH[3] - BASH_REMATCH[4])) passed, $((BASH_REMATCH[3] + BASH_REMATCH[2])) failed"
fi
exit $status
