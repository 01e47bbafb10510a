#!/usr/bin/env bash
# Builds the library and runs every test on a clean checkout: installs what is missing, makes the
# stand-ins' certificate, starts PostgreSQL and the stand-ins in stubs/, then runs dotnet test with
# every outside request sent to the stand-ins' tunnel.
set -euo pipefail
cd "$(dirname "$0")"
packages=()
command -v mono >/dev/null || packages+=(mono-complete)
command -v cert-sync >/dev/null || packages+=(ca-certificates-mono)
command -v curl >/dev/null || packages+=(curl)
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || packages+=(python3-aiosmtpd)
if [ ${#packages[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${packages[@]}"
fi
stubs/make-certs
stubs/start-database
# Everything is restored and built before the proxy variables are set, since they send every
# outside request to the stand-ins.
dotnet build --nologo -v q tests/LanraTec.Common.Tests
dotnet build --nologo -v q examples/LanraTec.Example
stubs/start-standins
export http_proxy=http://localhost:5080 https_proxy=http://localhost:5080 no_proxy=localhost
export HTTP_PROXY=$http_proxy HTTPS_PROXY=$https_proxy NO_PROXY=$no_proxy
export APPLICATIONINSIGHTS_CONNECTION_STRING="InstrumentationKey=11111111-2222-3333-4444-555555555555;IngestionEndpoint=https://localhost:5001/"
dotnet test --no-build tests/LanraTec.Common.Tests
