#!/usr/bin/env bash
# Builds what is needed and starts Model Builder under Mono; where there is no display: xvfb-run -a ./run.sh
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ModelBuilder/ModelBuilder.csproj -nologo -v q
export PATH="$PWD/stubs/cmd:$PATH"
cd ModelBuilder/bin/Debug/net48
exec mono ModelBuilder.exe "$@"
