#!/usr/bin/env bash
# Builds everything and runs all tests under Mono (WinForms tests need a display: Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ModelBuilder.slnx -c Debug -nologo -v q
export PATH="$PWD/stubs/cmd:$PATH"
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a -s "-screen 0 1280x1024x24")
set +e
"${display[@]}" mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none | tee /tmp/xunit.out
status=${PIPESTATUS[0]}
set -e
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' /tmp/xunit.out | tail -1)
total=$(echo "$summary" | sed 's/Total: \([0-9]*\).*/\1/'); failed=$(echo "$summary" | sed 's/.*Failed: \([0-9]*\)/\1/')
echo "$((total - failed)) passed, $failed failed"
exit "$status"
