#!/usr/bin/env bash
# Starts one of the programs under Mono: bash start.sh browser|setup [switches]
# Builds first when needed; on no $DISPLAY it runs under xvfb-run -a.
set -euo pipefail
cd "$(dirname "$0")"
what="${1:-}"; shift || true
case "$what" in
  browser) exe="RalsaVik/bin/Release/net48/薯条搜索.exe" ;;
  setup) exe="GalteTorSetup/bin/Release/net48/薯条搜索2.0.8.exe" ;;
  *) echo "usage: bash start.sh browser|setup [switches]" >&2; exit 2 ;;
esac
bash tools/setup-host.sh
[ -f "$exe" ] || dotnet build Program.sln -c Release -nologo -v q >&2
if [ "$what" = browser ]; then
  # the sing-box stand-in goes where CoreInstaller puts the real core
  mkdir -p "$(dirname "$exe")/core"
  cp stubs/sing-box/bin/Release/net48/sing-box.exe "$(dirname "$exe")/core/sing-box.exe"
fi
if [ -n "${DISPLAY:-}" ]; then
  exec mono "$exe" "$@"
else
  exec xvfb-run -a mono "$exe" "$@"
fi
