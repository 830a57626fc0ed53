#!/usr/bin/env bash
# Starts the kiosk on a Linux desktop (DISPLAY set) with the stand-ins in stubs/: Chromium behind chrome.exe
# at Chrome's per-user path, the Run key in Mono's registry and the activation server on 127.0.0.1:8080.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/FenmeTro.Windows.slnx" -nologo -v q

chrome="${XDG_DATA_HOME:-$HOME/.local/share}/Google/Chrome/Application"
mkdir -p "$chrome" "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
ln -sf "$root/stubs/chrome.exe" "$chrome/chrome.exe"

mono "$root/stubs/ActivationServer/bin/Debug/net48/ActivationServer.exe" http://127.0.0.1:8080/kiosk/ &
server=$!
trap 'kill $server' EXIT
export KIOSK_ACTIVATION_URL=http://127.0.0.1:8080/kiosk/activate.php
mono "$root/src/bin/Debug/net48/FenmeTro.Windows.exe"
