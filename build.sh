#!/usr/bin/env bash
# Builds the launcher (out/FreeStyle2006.exe), the stand-in publisher (out/stubs/Publisher.exe), the
# sample release with the stand-in game client (out/release), and a localhost certificate for the
# stand-in publisher (out/cert.pfx) that Mono trusts.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -c Release -o out -nologo -v q
mkdir -p out/stubs
mcs -nologo -r:System.Web.Extensions -out:out/stubs/Publisher.exe stubs/Publisher.cs
rm -rf out/release && cp -r stubs/release out/release
mcs -nologo -out:out/release/client/FreeStyle.exe stubs/GameClient.cs
if [ ! -f out/cert.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost/OU=stand-in $(date +%s%N)" -addext subjectAltName=DNS:localhost -keyout out/cert.key -out out/cert.pem 2>/dev/null
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in out/cert.pem -inkey out/cert.key -passout pass:stand-in -out out/cert.pfx
fi
cert-sync --user out/cert.pem >/dev/null
