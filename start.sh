#!/usr/bin/env bash
# Starts the launcher with its stand-ins: builds, serves the sample release from the stand-in
# publisher on https://localhost:$PORT/ (8443 unless PORT is set), puts its signed server.json
# beside a copy of the launcher in out/game and opens the window there under Mono (Xvfb where
# there is no display). Closing the window stops the stand-in publisher.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
port=${PORT:-8443}
mono out/stubs/Publisher.exe release out/release 1 sample-1 "$port" out/cert.pfx stand-in & publisher=$!
trap 'kill $publisher' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $publisher; sleep 0.2; done
mkdir -p out/game && cp out/FreeStyle2006.exe out/FreeStyle2006.exe.config out/release/server.json out/game/
if [ -n "${DISPLAY:-}" ]; then mono out/game/FreeStyle2006.exe; else xvfb-run -a -s "-screen 0 1024x768x24" mono out/game/FreeStyle2006.exe; fi
