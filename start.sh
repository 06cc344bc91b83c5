#!/bin/sh
# Starts the agent here, headless: the Run key that Windows always has (Mono's registry lacks it),
# the web panel stand-in on localhost:8080, stubs/ first on PATH for arp, then Xvfb on
# $AGENT_DISPLAY (default :99) with a window manager and a system tray, and the agent in it.
set -e
cd "$(dirname "$0")"
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
dotnet build src -nologo -v q
export DISPLAY="${AGENT_DISPLAY:-:99}"
php -S localhost:8080 -t stubs/panel >/dev/null 2>&1 & pids=$!
trap 'kill $pids 2>/dev/null' EXIT
Xvfb "$DISPLAY" -screen 0 1280x800x24 & pids="$pids $!"
sleep 1
openbox & pids="$pids $!"
trayer --edge top --align right --widthtype request --height 24 & pids="$pids $!"
sleep 1
PATH="$PWD/stubs:$PATH" mono src/bin/Debug/net48/BeldeLix.exe
