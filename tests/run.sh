#!/bin/bash
# Builds every project and runs the xunit tests under mono on a virtual X display.
set -e
cd "$(dirname "$0")/.."
dotnet build Capturix.slnx -c Release -v quiet -nologo
RUNNER="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*net48/xunit.console.exe' | head -1)"
export HOME="$(mktemp -d)" MONO_IOMAP=all PATH="$PWD/stubs/bin:$PATH"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$RUNNER" tests/bin/Release/net48/Capturix.Tests.dll -noshadow "$@"
