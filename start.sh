#!/usr/bin/env bash
# Builds the launcher, the realm's stand-in server (stubs/RealmServer) and the game client's
# stand-in (stubs/GameClient, as out/game/Wow.exe), starts the server stand-in on a
# loopback port, and starts the launcher pointed at it; the stand-in stops when the launcher exits.
# Usage: ./start.sh [CONTENT [STATUS [INVITE...]]]   (defaults: out/content READY WELCOME1 WELCOME2)
# The launcher needs a display: under Xvfb, run it as xvfb-run -a ./start.sh
set -euo pipefail
cd "$(dirname "$0")"
content="${1:-out/content}" status="${2:-READY}"
invites=("${@:3}"); [ ${#invites[@]} -gt 0 ] || invites=(WELCOME1 WELCOME2)
url="http://127.0.0.1:8642"
dotnet build src -o out/launcher -nologo -v q
dotnet build stubs/RealmServer -o out/realm -nologo -v q
dotnet build stubs/GameClient -o out/game -nologo -v q
mkdir -p "$content"
mono out/realm/RealmServer.exe "$url" "$content" "$status" "${invites[@]}" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
DORVENOR_API="$url" DORVENOR_DOWNLOAD="$url" mono out/launcher/DorveNor.exe
