#!/usr/bin/env bash
# Starts the back end on this machine with its stand-ins: PostgreSQL with the stand-in ERP database,
# the SQL Server stand-in on 127.0.0.1:14330 (appsettings.json Data:Server), the ABH web API stand-in on 127.0.0.1:5080
# and 5980 (the ABHSign and ABHTicket rows of ABH_Integraciones), the print and e-invoice service stand-in (its pipes
# on this machine), then the API.
set -e
cd "$(dirname "$0")/.."
bash stubs/setup.sh
conn=$(bash stubs/SqlServer/setup-db.sh calnerel | tail -n 1)
mkdir -p /tmp/calnerel/feed  # the updater's local feed (appsettings.json Actualizador:NugetRepository)
dotnet build stubs/SqlServer -v q -nologo >/dev/null
dotnet build stubs/ABH -v q -nologo >/dev/null
dotnet build stubs/PrintService -v q -nologo >/dev/null
dotnet run --no-build --project stubs/SqlServer -- 14330 "$conn" &
dotnet run --no-build --project stubs/ABH -- 5080 calnerel calnerel-secret &
dotnet run --no-build --project stubs/ABH -- 5980 calnerel-ticket ticket-secret &
dotnet run --no-build --project stubs/PrintService -- AHORA "$conn" /tmp/calnerel/impresiones &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --project 001_CalneRel/src -- "$@"
