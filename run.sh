#!/usr/bin/env bash
# Starts a program with the stand-ins from stubs/, and the relay and usbipd stand-ins if they aren't running:
#   ./run.sh BelbeRa [--profile=NAME]    the support program
#   ./run.sh BelbeRaErisim               the access setup tool
here=$(cd "$(dirname "$0")" && pwd)
export LD_LIBRARY_PATH="$here/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$here/stubs/win32:$PATH"
export BELBERA_RELAY=${BELBERA_RELAY:-ws://127.0.0.1:8765} BELBERA_TOOLS=${BELBERA_TOOLS:-$here/stubs/tools}
if [ "$1" = BelbeRa ] && ! (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; then node "$here/stubs/relay/relay.js" & sleep 1; fi
if [ "$1" = BelbeRa ] && ! (exec 3<>/dev/tcp/127.0.0.1/3240) 2>/dev/null; then "$here/stubs/tools/usbipd" server & fi
program=$1; shift
exec mono "$here/$program/bin/Debug/net48/$program.exe" "$@"
