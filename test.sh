#!/usr/bin/env bash
# Builds the library and runs every test on a clean checkout: installs what is missing, starts
# PostgreSQL and the stand-ins in stubs/, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")"
packages=()
command -v mono >/dev/null || packages+=(mono-complete)
[ -e /usr/lib/mono/4.5/cert-sync.exe ] || command -v cert-sync >/dev/null || packages+=(ca-certificates-mono)
if [ ${#packages[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${packages[@]}"
fi
stubs/start-database
dotnet test tests/LanraTec.Common.Tests
