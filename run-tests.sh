#!/usr/bin/env bash
# Builds everything in Program.sln and runs every test project under Mono (Xvfb for screens).
set -e
cd "$(dirname "$0")"
dotnet build Program.sln -v q -nologo
export MONO_IOMAP=all
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
dlls=$(ls tests/*/bin/Debug/net48/*.Tests.dll)
xvfb-run -a mono "$runner" $dlls
