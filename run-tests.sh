#!/usr/bin/env bash
# Builds everything in Program.sln and runs its test projects under Mono (Xvfb for screens).
set -e
cd "$(dirname "$0")"
dotnet build Program.sln -v q -nologo
export MONO_IOMAP=all
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
dlls=$(grep -o 'tests\\[A-Za-z0-9.]*\\' Program.sln | tr '\\' '/' | sort -u | while read -r d; do n=$(basename "$d"); echo "${d}bin/Debug/net48/$n.dll"; done)
xvfb-run -a mono "$runner" $dlls
