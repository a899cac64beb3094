#!/usr/bin/env bash
# Builds everything (both programs, the win32 stand-ins, the relay's packages) and runs the tests
# under Mono and Xvfb; the tests start the relay stand-in themselves.
set -e
here=$(cd "$(dirname "$0")" && pwd); cd "$here"
for name in user32 shell32; do gcc -shared -fPIC -O2 -o stubs/win32/lib$name.so stubs/win32/$name.c -lX11 -lXtst; done
(cd stubs/relay && npm install --silent --no-audit --no-fund)
dotnet build BelbeRaErisim -v q -nologo
dotnet build Tests -v q -nologo
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export LD_LIBRARY_PATH="$here/stubs/win32" PATH="$here/stubs/win32:$PATH" BELBERA_TOOLS="$here/stubs/tools"
# Configs and received files go to a home of their own.
export HOME=$(mktemp -d); unset XDG_CONFIG_HOME
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" Tests/bin/Debug/net48/BelbeRa.Tests.dll "$@"
