#!/bin/bash
# ./run.sh test  : restore, build the program and the tests, run the tests under Mono
# ./run.sh start : build and start the program under Mono
# Both start the tagging service stand-in (stubs/PhotoTaggingApi) on a free loopback port first.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
export PATH="$PWD/stubs:$PATH"
XVFB=""
if [ -z "$DISPLAY" ]; then XVFB="xvfb-run -a"; fi

start_api() {
  dotnet build stubs/PhotoTaggingApi/PhotoTaggingApi.csproj -c Release -nologo -v q
  local port
  port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
  dotnet stubs/PhotoTaggingApi/bin/Release/net10.0/PhotoTaggingApi.dll --urls "http://127.0.0.1:$port" >/dev/null &
  API_PID=$!
  trap 'kill $API_PID 2>/dev/null' EXIT
  for _ in $(seq 1 100); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then break; fi
    sleep 0.2
  done
  export MIBETEC_API_URL="http://127.0.0.1:$port"
}

case "$1" in
  start)
    dotnet build src/MibeTec.App.Win.csproj -c Release -nologo -v q
    start_api
    $XVFB mono src/bin/Release/net48/MibeTec.App.Win.exe
    ;;
  test)
    dotnet build tests/Tests.csproj -c Release -nologo -v q
    start_api
    $XVFB mono tests/bin/Release/net48/xunit.console.exe tests/bin/Release/net48/Tests.dll -noshadow
    ;;
  *)
    echo "usage: ./run.sh start|test" >&2
    exit 2
    ;;
esac
