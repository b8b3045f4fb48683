#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs every test under Mono and Xvfb.
# Prints "N passed, N failed" and fails when a test fails or none ran.
cd "$(dirname "$0")/.." || exit 2
dotnet build tests/launcherUpdate.Tests/launcherUpdate.Tests.csproj -c Release -nologo -v quiet || exit 1

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
results=$(mktemp)
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/launcherUpdate.Tests/bin/Release/net48/launcherUpdate.Tests.dll -noshadow -xml "$results"

count() { grep -o " $1=\"[0-9]*\"" "$results" | head -1 | grep -o '[0-9]*'; }
total=$(count total)
passed=$(count passed)
failed=$(count failed)
rm -f "$results"
echo "${passed:-0} passed, ${failed:-0} failed"
[ "${total:-0}" -gt 0 ] && [ "${failed:-1}" -eq 0 ]
