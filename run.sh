#!/usr/bin/env bash
# Starts the stand-ins on 127.0.0.1 (PostgreSQL for SQL Server, the licence server), then
#   ./run.sh        the program on http://127.0.0.1:5000
#   ./run.sh test   the tests
set -euo pipefail
cd "$(dirname "$0")"

bash stubs/postgres/start.sh
dotnet build CytaTo.slnx

dotnet stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll --urls http://127.0.0.1:5100 &
licenseServer=$!
trap 'kill $licenseServer' EXIT

export DatabaseProvider=PostgreSQL
export LicenseServer=http://127.0.0.1:5100
export ConnectionStrings__DefaultConnection="Host=127.0.0.1;Database=cytato;Username=cytato;Password=cytato"

if [ "${1:-}" = test ]; then
    dotnet test CytaTo.slnx --no-build
else
    dotnet run --project CytaTo --no-build --urls http://127.0.0.1:5000
fi
