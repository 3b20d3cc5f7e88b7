#!/usr/bin/env bash
# Builds the example and the portal stand-in, starts the stand-in, runs the example and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs && dotnet build example
mono stubs/bin/Debug/net48/PortalStub.exe & stub=$!
trap 'kill $stub' EXIT
until (echo > /dev/tcp/127.0.0.1/8585) 2>/dev/null; do sleep 0.2; done
mono example/bin/Debug/net48/example.exe
