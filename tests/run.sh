#!/usr/bin/env bash
# Builds BelreNor and its tests, starts the broker stand-in (stubs/broker) unless one already
# listens on 8883, runs the tests with Mono under Xvfb and prints "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build tests/BelreNor.Tests -nologo -v q -clp:ErrorsOnly || exit 1
broker=""
if ! (exec 3<>/dev/tcp/127.0.0.1/8883) 2>/dev/null; then
    mosquitto -c stubs/broker/mosquitto.conf >/tmp/belrenor-test-broker.log 2>&1 &
    broker=$!
    sleep 1
fi
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
results=$(mktemp)
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/BelreNor.Tests/bin/Debug/net48/BelreNor.Tests.dll -parallel none -noshadow -xml "$results"
rc=$?
[ -n "$broker" ] && kill "$broker"
passed=$(grep -o 'passed="[0-9]*"' "$results" | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$results" | head -1 | tr -dc 0-9)
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ "${failed:-1}" -eq 0 ]
