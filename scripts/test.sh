#!/usr/bin/env bash
# Installs what is missing (Mono, fastcgi-mono-server4, nginx), builds, runs the tests under Mono.
# The last line is "N passed, N failed"; the exit code is non-zero when a test fails.
set -u
cd "$(dirname "$0")/.."
export PATH=$PATH:/usr/sbin
if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null; then
    sudo=; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update && $sudo apt-get install -y mono-complete mono-fastcgi-server4 nginx-light || exit 1
fi
bash scripts/build.sh || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
xml=tests/bin/results.xml
rm -f "$xml"
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Nature.Tests.dll -noappdomain -parallel none -xml "$xml"
rc=$?
count() { grep -o "<assembly [^>]*" "$xml" 2>/dev/null | grep -o " $1=\"[0-9]*\"" | grep -o "[0-9]*" | awk '{s+=$1} END {print s+0}'; }
passed=$(count passed)
failed=$(($(count failed) + $(count errors)))
echo "$passed passed, $failed failed"
[ "$rc" = 0 ] && [ "$failed" = 0 ] && [ -f "$xml" ]
