#!/usr/bin/env bash
# Builds the library and its tests, then runs the tests under Mono. Installs Mono when missing.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi

dotnet build tests/VALMEBEX.Server.Tests.csproj
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/VALMEBEX.Server.Tests.dll
