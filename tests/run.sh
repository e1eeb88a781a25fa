#!/usr/bin/env bash
# Builds everything and runs all tests under Mono; ends with a line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build VideoComparer.slnx -nologo -v q -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1024x768x24 >/dev/null 2>&1 &
  xvfb=$!
  export DISPLAY=:97
  sleep 1
fi
# The code builds its paths with backslashes; the caches go to a folder of the run's own.
export MONO_IOMAP=all
export XDG_DATA_HOME=$(mktemp -d)
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
out=$(mktemp)
mono "$runner" tests/VideoComparer.Tests/bin/Debug/net48/VideoComparer.Tests.dll -noshadow -parallel none 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
[ -n "${xvfb:-}" ] && kill "$xvfb" 2>/dev/null
total=$(grep -oE 'Total: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
errors=$(grep -oE 'Errors: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
skipped=$(grep -oE 'Skipped: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
total=${total:-0}; failed=$(( ${failed:-0} + ${errors:-0} )); skipped=${skipped:-0}
[ "$total" -gt 0 ] || failed=$((failed + 1))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ]
