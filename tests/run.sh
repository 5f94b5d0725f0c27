#!/bin/bash
# Builds the launcher and its tests and runs them with the xunit console runner under Mono, on a
# private Xvfb display, with a private LocalApplicationData.
set -e
repo="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$repo/tests/LauncherTests.csproj" -nologo -v q
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
export XDG_DATA_HOME="$work" MONO_IOMAP=all
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -1)"
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" "$repo/tests/bin/Debug/net48/LauncherTests.exe" -noshadow -parallel none "$@"
