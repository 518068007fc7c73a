#!/usr/bin/env bash
# Builds everything and runs all tests under Xvfb, with a catalogue and settings folder of their own.
set -euo pipefail
cd "$(dirname "$0")"
export XDG_CONFIG_HOME="$(mktemp -d)"
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test QuickImage.sln -c Release "$@"
