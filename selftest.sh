#!/usr/bin/env bash
# Builds the program and the stand-in server, installs the stand-in browser for the test port, then runs every
# self-test suite of the program under Xvfb. Each suite writes its JSON report into the report folder; the last
# line is "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GalriLor.csproj -c Release -v q -nologo
dotnet build stubs/Server -c Release -v q -nologo
bash stubs/install-browser.sh http://127.0.0.1:8123 >/dev/null
reports=${1:-$(mktemp -d)/reports}
export XDG_DATA_HOME=$(mktemp -d) MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1400x900x24" mono bin/Release/net48/GalriLor.exe --selftest all "$reports"
