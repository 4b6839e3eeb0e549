#!/usr/bin/env bash
# Builds everything, starts the stand-ins (installing the Debian packages they need) and runs
# every test. Arguments go to dotnet test (e.g. --filter SyncTests).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DentrixSync.sln -nologo -v q
DENTRIX_STUB_RESET=${DENTRIX_STUB_RESET:-1} bash stubs/start-stubs.sh
source "${DENTRIX_STUB_RUN:-/tmp/dentrix-stub}/env"
dotnet test tests/Tests.csproj --no-build -nologo "$@"
