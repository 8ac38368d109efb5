#!/usr/bin/env bash
# Builds Program.sln and runs the xunit tests (tests/) under Mono on Xvfb.
# Installs what is missing first. The last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
bash tools/setup-host.sh || exit 1
dotnet build Program.sln -c Release -nologo -v q || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
results="$(pwd)/tests/bin/results.xml"
rm -f "$results"
# HOME in a temp folder: Mono keeps HKCU and the special folders under it.
home=$(mktemp -d)
HOME="$home" xvfb-run -a mono "$runner" tests/bin/Release/net48/Tests.dll -noshadow -xml "$results"
code=$?
rm -rf "$home"
passed=$(grep -o 'passed="[0-9]*"' "$results" 2>/dev/null | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$results" 2>/dev/null | head -1 | tr -dc 0-9)
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$code" -eq 0 ] && [ "${passed:-0}" -gt 0 ] && [ "${failed:-0}" -eq 0 ]
