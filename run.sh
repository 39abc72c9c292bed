#!/bin/bash
# ./run.sh test  : restore, build the program and the tests, run the tests under Mono
# ./run.sh start : build and start the program under Mono
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
export PATH="$PWD/stubs:$PATH"
XVFB=""
if [ -z "$DISPLAY" ]; then XVFB="xvfb-run -a"; fi

case "$1" in
  start)
    dotnet build src/MibeTec.App.Win.csproj -c Release -nologo -v q
    $XVFB mono src/bin/Release/net48/MibeTec.App.Win.exe
    ;;
  test)
    dotnet build tests/Tests.csproj -c Release -nologo -v q
    $XVFB mono tests/bin/Release/net48/xunit.console.exe tests/bin/Release/net48/Tests.dll -noshadow
    ;;
  *)
    echo "usage: ./run.sh start|test" >&2
    exit 2
    ;;
esac
