#!/usr/bin/env bash
# Baut Bibliothek, Tests und SQL-Server-Stand-in, startet den Stand-in auf einem freien Loopback-Port,
# führt alle Tests unter Mono aus und beendet den Stand-in am Ende.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests/AutoupdateLib.Tests.csproj -nologo -v q
dotnet build example/AutoupdateBeispiel.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
export AUTOUPDATE_SQL_PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$AUTOUPDATE_SQL_PORT" src/autoupdate.sql &
trap 'kill $!' EXIT
until (: > "/dev/tcp/127.0.0.1/$AUTOUPDATE_SQL_PORT") 2>/dev/null; do sleep 0.2; done
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/AutoupdateLib.Tests.dll -noshadow
