#!/usr/bin/env bash
# Builds and starts QuickImage under Xvfb (DISPLAY is used when set), with the stand-ins from
# stubs/: explorer.exe on PATH and the update server on 127.0.0.1:8765, where the program's
# UpdateAppCastUrl setting points.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/QuickImage.csproj -c Release -v q -nologo
python3 stubs/update-server/serve.py --port 8765 --version "${UPDATE_VERSION:-9.9.9}" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
export PATH="$PWD/stubs:$PATH"
if [ -n "${DISPLAY:-}" ]; then
  mono src/bin/Release/net48/QuickImage.exe
else
  xvfb-run -a -s "-screen 0 1280x800x24" mono src/bin/Release/net48/QuickImage.exe
fi
