#!/usr/bin/env bash
# The project's tests: builds everything, then drives the real FreeStyle2006.exe under Mono, its
# command-line checks and its window (under Xvfb, with xdotool) against the stand-in publisher.
# Ends with the line "N passed, N failed".
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s "-screen 0 1024x768x24" bash "$0" "$@"
cd "$(dirname "$0")/.."
bash build.sh || exit 1
work=$(mktemp -d); port=18443; passed=0; failed=0
mono out/stubs/Publisher.exe release out/release 1 sample-1 $port out/cert.pfx stand-in > "$work/publisher.log" 2>&1 & server=$!
trap 'kill $server; rm -rf "$work"' EXIT

# Runs its command until it succeeds, for 30 seconds at most.
wait_for() { for i in $(seq 150); do "$@" 2>/dev/null && return 0; sleep 0.2; done; return 1; }
wait_for bash -c "exec 3<>/dev/tcp/127.0.0.1/$port" || exit 1
launcher() { rm -f out/launcher-cli-error.json; mono out/FreeStyle2006.exe "$@" 2>/dev/null; }
fails() { if "$@"; then return 1; fi; }
reason() { grep -q "$1" out/launcher-cli-error.json; }
signed() { printf '%s' "$2" > "$work/payload.json"; mono out/stubs/Publisher.exe sign "$work/payload.json" "$work/$1"; }
hash=$(printf '%064d' 0)
row() { printf '{"path":"%s","size":1,"sha256":"%s"}' "$1" "${2:-$hash}"; }
manifest() { signed manifest.json "$(printf '{"schema":%s,"sequence":%s,"release":"r","files":[%s]}' "${3:-1}" "${2:-1}" "$1")"; }
exe=$(row client/FreeStyle.exe)
# A fresh game folder $1 with the launcher and server.json; its window is open once the first
# automatic update has installed the release and the buttons are enabled again.
window() {
  mkdir -p "$1" && cp out/FreeStyle2006.exe out/FreeStyle2006.exe.config out/release/server.json "$1/"
  mono "$1/FreeStyle2006.exe" &
  wait_for test -f "$1/installed-release.json"
  sleep 1; timeout 30 xdotool windowfocus --sync "$(timeout 30 xdotool search --sync --name "FreeStyle 2006" | head -1)"
}
# Types the account and password, then presses the button $3 Tabs past the password box.
act() { xdotool type --delay 30 "$1"; xdotool key Tab; xdotool type --delay 30 "$2"; for i in $(seq "$3"); do xdotool key Tab; done; xdotool key space; }

test_verify_endpoint() {
  launcher --verify-endpoint out/release/server.json "$work/url"
  [ "$(cat "$work/url")" = "https://localhost:$port/" ]
  for payload in '{"purpose":"fs2006-manifest","public_url":"https://localhost/"}' '{"purpose":"fs2006-endpoint","public_url":"http://localhost/"}' '{"purpose":"fs2006-endpoint","public_url":"https://localhost/api/"}'; do
    signed endpoint.json "$payload"; fails launcher --verify-endpoint "$work/endpoint.json" "$work/url"
  done
  sed 's/"payload":"ey/"payload":"fy/' out/release/server.json > "$work/tampered.json"
  fails launcher --verify-endpoint "$work/tampered.json" "$work/url"; reason 版本簽章不正確
}
test_verify_envelope() { launcher --verify-envelope out/release/manifest.json "$work/result"; [ "$(cat "$work/result")" = verified ]; }
# Signs a manifest of files $2 (schema $4, sequence $3) and expects --verify-envelope to refuse it with reason $1.
refused() { manifest "$2" "${3:-1}" "${4:-1}"; fails launcher --verify-envelope "$work/manifest.json" "$work/result"; reason "$1"; }
test_manifest_rules() {
  manifest "$exe,$(row 'client/Sound Pack/a.txt')"; launcher --verify-envelope "$work/manifest.json" "$work/result"
  refused 無效的更新路徑 "$exe,$(row data/a.txt)"
  refused 無效的更新路徑 "$exe,$(row client/../a.txt)"
  refused 無效的更新路徑 "$exe,$(row 'client\\a.txt')"
  refused 無效的更新路徑 "$exe,$(row client/a.txt.)"
  refused 版本檔案清單無效 "$exe,$(row client/a.txt),$(row client/A.TXT)"
  refused 版本檔案清單無效 "$exe,$(row client/a.txt "${hash//0/A}")"
  refused 版本缺少遊戲執行檔 "$(row client/a.txt)"
  refused 版本格式不支援 "$exe" 1 2
  refused 版本序號無效 "$exe" 0
}
test_self_test_update() { launcher --self-test-update out/release "$work/result"; grep -q '"ok":true,"tests":12,' "$work/result"; }
test_verify_local() {
  local game=$work/installed; mkdir -p "$game" && cp out/FreeStyle2006.exe "$game/" && cp -r out/release/client "$game/"
  echo started > "$game/client/log.txt"; mono "$game/FreeStyle2006.exe" --verify-local out/release/manifest.json
  echo extra > "$game/client/extra.dll"; fails mono "$game/FreeStyle2006.exe" --verify-local out/release/manifest.json 2>/dev/null
  grep -q extra.dll "$game/launcher-cli-error.json"; rm "$game/client/extra.dll"
  echo changed >> "$game/client/Sound Pack/bgm.txt"; fails mono "$game/FreeStyle2006.exe" --verify-local out/release/manifest.json 2>/dev/null
  grep -q integrity_failed "$game/launcher-cli-error.json"
}
test_self_update() {
  fails launcher --self-update 1 "$work/Other.exe"; reason 'invalid launcher target'
  # A release that names a launcher with another hash: the window stages that copy, starts it and
  # closes. On Mono the copy's main module is the runtime, so it refuses as outside its staging folder.
  cp -r out/release "$work/next" && cp out/FreeStyle2006.exe "$work/next/"
  mono out/stubs/Publisher.exe release "$work/next" 2 sample-2 $((port + 1)) out/cert.pfx stand-in > /dev/null 2>&1 &
  wait_for bash -c "exec 3<>/dev/tcp/127.0.0.1/$((port + 1))"
  mkdir "$work/self" && cp out/FreeStyle2006.exe out/FreeStyle2006.exe.config "$work/next/server.json" "$work/self/"
  timeout 60 mono "$work/self/FreeStyle2006.exe"
  wait_for bash -c "grep -q 'outside the owned staging directory' '$work'/self/.update/*/launcher-cli-error.json"
}
test_window_update() {
  window "$work/update"
  diff -r out/release/client "$work/update/client"
  grep -q '"sequence":1,' "$work/update/installed-release.json"
  mono "$work/update/FreeStyle2006.exe" --verify-local out/release/manifest.json
}
test_register_then_log_in_and_start() {
  window "$work/register"; act alice_1 secret 2
  wait_for grep -q 'POST /api/register' "$work/publisher.log"; pkill -f "$work/register/"
  window "$work/play"; act alice_1 secret 1
  wait_for test -f "$work/play/client/log.txt"
  grep -Eqx '0,alice_1,0,[0-9]+,0,127\.0\.0\.1,7000,0,[0-9a-f-]{36}' "$work/play/client/log.txt"
}
logins() { grep -c 'POST /api/login' "$work/publisher.log" || :; }
test_bad_account_name_starts_nothing() {
  window "$work/bad"; local before; before=$(logins)
  act Bad secret 1; sleep 3
  [ ! -e "$work/bad/client/log.txt" ] && [ "$(logins)" = "$before" ]
}

for name in $(declare -F | awk '$3 ~ /^test_/ { print $3 }'); do
  ( set -e; $name ) > "$work/out.log" 2>&1; rc=$?
  pkill -f "$work/"
  if [ $rc = 0 ]; then passed=$((passed + 1)); echo "ok   ${name#test_}"; else failed=$((failed + 1)); echo "FAIL ${name#test_}"; cat "$work/out.log"; fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
