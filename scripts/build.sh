#!/usr/bin/env bash
# Builds Nature.dll (into src/bin), the SQL Server stand-in and the tests.
set -eu
cd "$(dirname "$0")/.."
for p in Nature/Nature.csproj stubs/SqlServer/SqlServer.csproj tests/Nature.Tests.csproj; do
    dotnet build -nologo -v q "$p"
done
