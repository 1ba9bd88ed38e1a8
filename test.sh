#!/usr/bin/env bash
# Baut die Bibliothek und die Tests und führt alle Tests unter Mono aus.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests/AutoupdateLib.Tests.csproj -nologo -v q
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/AutoupdateLib.Tests.dll
