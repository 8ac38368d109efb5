#!/usr/bin/env bash
# Stand-in for the Windows host: writes into Mono's registry files (HKLM lives under
# /etc/mono/registry, keys in lower case) what a Windows 10 machine with the WebView2 runtime shows:
#   SOFTWARE\Microsoft\Windows NT\CurrentVersion  CurrentMajorVersionNumber = 10
#   SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}  pv = the WebView2 stand-in's version
# The programs' own checks read these as they would on Windows. Safe to run again.
set -euo pipefail
HKLM="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine"
WEBVIEW2_STANDIN_VERSION="1.0.0.0"   # CoreWebView2Environment.Version in stubs/WebView2

write_key() {   # write_key <key path in lower case> <values.xml body>
  mkdir -p "$HKLM/$1"
  printf '<values>\n%s\n</values>\n' "$2" > "$HKLM/$1/values.xml"
}
write_key "software/microsoft/windows nt/currentversion" \
  '<value name="CurrentMajorVersionNumber"
type="int">10</value>'
write_key "software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}" \
  "<value name=\"pv\"
type=\"string\">$WEBVIEW2_STANDIN_VERSION</value>"
