#!/bin/bash
# Starts EvmeriaTPPSqlRunner.exe from the working folder (the current directory), which holds its input
# files under their Windows names, with the stand-ins of stubs/. Arguments go to the program.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src" -c Release -o "$PWD/program" -nologo -v q
sed -i 's|https://installer-updates.example/|http://127.0.0.1:8765/|' program/EvmeriaTPPSqlRunner.exe.config
"$here/stubs/services.sh" start
trap '"$here/stubs/services.sh" stop' EXIT
PATH="$here/stubs:$PATH"
if [ -z "$DISPLAY" ]; then run="xvfb-run -a"; fi
$run mono program/EvmeriaTPPSqlRunner.exe "$@"
