#!/usr/bin/env bash
# Installs what the build and the programs need here (Debian), then the Windows host stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
need=()
command -v mono >/dev/null 2>&1 && command -v mcs >/dev/null 2>&1 || need+=(mono-devel)
ls /usr/lib/libgdiplus.so* /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
command -v xvfb-run >/dev/null 2>&1 || need+=(xvfb)
command -v xauth >/dev/null 2>&1 || need+=(xauth)
[ -e /usr/share/fonts/truetype/wqy/wqy-microhei.ttc ] || need+=(fonts-wqy-microhei)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
bash stubs/windows-host.sh
