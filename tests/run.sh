#!/bin/bash
# Builds the program and its tests, starts the stand-ins of stubs/ on loopback, runs the tests
# under Mono in a scratch folder (the hot folders of App.config are made there) and stops the
# stand-ins again. Needs mono, node with `npm install --prefix stubs` done, and python3.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/tests/Turbine_Printer.Tests" -c Release -nologo -v q
out="$root/tests/Turbine_Printer.Tests/bin/Release/net48"
work="$(mktemp -d)"
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$work"' EXIT
python3 "$root/stubs/order_server.py" 5055 > "$work/order_server.log" 2>&1 &
node "$root/stubs/s3_server.js" 4568 "$work/s3" > "$work/s3.log" 2>&1 &
for port in 5055 4568; do
  for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
# The SDK's default trailing checksums are more than s3rver takes; S3 itself takes either.
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:4568 AWS_REQUEST_CHECKSUM_CALCULATION=WHEN_REQUIRED MONO_IOMAP=all
# The runner copies nothing, so the tests change a fresh copy of the program's settings.
cp "$root/src/Turbine_Printer/App.config" "$out/Turbine_Printer.Tests.dll.config"
cd "$work"
mono "$(dirname "$(find ~/.nuget/packages/xunit.runner.console -path '*/tools/net48/xunit.console.exe' | head -1)")/xunit.console.exe" \
  "$out/Turbine_Printer.Tests.dll" -noshadow
