#!/usr/bin/env bash
# Builds the launcher and starts it under Mono, pointed at this machine (it needs a display:
# under Xvfb, run it as xvfb-run -a ./start.sh).
set -euo pipefail
cd "$(dirname "$0")"
port=8642
dotnet build src -o out/launcher -nologo -v q
export DORVENOR_API="http://127.0.0.1:$port" DORVENOR_DOWNLOAD="http://127.0.0.1:$port"
mono out/launcher/DorveNor.exe
