#!/usr/bin/env bash
# Builds the solution and runs every test against the site stand-in, which it starts here and stops at the end.
# The launcher's data folder (%LOCALAPPDATA%\ValleNor; on Linux under XDG_DATA_HOME) goes to a fresh temp folder.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet dev-certs https >/dev/null
# On Linux --trust exports the certificate to ~/.aspnet/dev-certs/trust, which OpenSSL reads through SSL_CERT_DIR.
dotnet dev-certs https --trust >/dev/null 2>&1 || true
export SSL_CERT_DIR="$HOME/.aspnet/dev-certs/trust:${SSL_CERT_DIR:-/etc/ssl/certs}"

dotnet build ValleNor.sln

port=${VALLENOR_SITE_PORT:-5443}
export XDG_DATA_HOME
XDG_DATA_HOME=$(mktemp -d)
dotnet stubs/site/bin/Debug/net10.0/ValleNor.SiteStub.dll --urls "https://localhost:$port" >"$XDG_DATA_HOME/site.log" 2>&1 &
site=$!
trap 'kill $site 2>/dev/null || true' EXIT
export VALLENOR_SITE_URL="https://localhost:$port/"
for _ in $(seq 60); do
  curl -ksf "${VALLENOR_SITE_URL}api/launcher/status" >/dev/null && break
  sleep 0.5
done

dotnet test ValleNor.sln --no-build
