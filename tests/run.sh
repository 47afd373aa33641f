#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono, under Xvfb when there is no display (the
# configuration utility's tests open its form). The full output, the programs' log lines among
# it, goes to bin/tests.out; the runner's own lines are shown.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build CameraCapture.slnx -nologo -v q -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="mono $packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe bin/Client.Tests.dll -noshadow -nocolor"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
  trap "kill $! 2>/dev/null" EXIT
  export DISPLAY=:97
  sleep 1
fi

$runner -noclass CameraVDMConfigurationTests > bin/tests.out 2>&1

# The utility's camera check sleeps in a finally block, which keeps its thread from ending for
# minutes: its tests run in the runner's own domain, and the runner is stopped once it has
# summed up.
$runner -class CameraVDMConfigurationTests -noappdomain >> bin/tests.out 2>&1 &
runner_pid=$!
while kill -0 $runner_pid 2>/dev/null && [ "$(grep -cE '^\s+Client\.Tests\s+Total:' bin/tests.out)" -lt 2 ]; do
  sleep 1
done
sleep 1
kill $runner_pid 2>/dev/null

grep -A25 '\[FAIL\]' bin/tests.out
total=0; failed=0; skipped=0; runs=0
while read -r line; do
  echo "$line"
  if [[ $line =~ Total:\ ([0-9]+),\ Errors:\ ([0-9]+),\ Failed:\ ([0-9]+),\ Skipped:\ ([0-9]+) ]]; then
    runs=$((runs + 1)); total=$((total + BASH_REMATCH[1])); failed=$((failed + BASH_REMATCH[2] + BASH_REMATCH[3])); skipped=$((skipped + BASH_REMATCH[4]))
  fi
done < <(grep -E '^\s+Client\.Tests\s+Total:' bin/tests.out)
echo "tests: $((total - failed - skipped)) passed, $failed failed"
[ $runs -eq 2 ] && [ $failed -eq 0 ]
