#!/usr/bin/env bash
# ./run.sh test                 builds everything and runs all tests
# ./run.sh start [production]   builds the program and the board stand-in, starts the server stand-in
#                               (staging unless told production) and the program with the board loaded
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v Xvfb >/dev/null || missing="$missing xvfb"
[ -f /usr/share/fonts/truetype/wqy/wqy-microhei.ttc ] || missing="$missing fonts-wqy-microhei"
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

mkdir -p build
gcc -O2 -Wall -shared -fPIC -o build/libsetupapi.so stubs/board.c -lcrypto -lpthread
ln -sf libsetupapi.so build/libcfgmgr32.so
cert-sync --user stubs/tls.pem >/dev/null

if [ -z "${DISPLAY:-}" ]; then
    n=90
    while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
    export DISPLAY=:$n
    Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &
    xvfb=$!
    trap 'kill $xvfb' EXIT
    sleep 1
fi
board=(env LD_LIBRARY_PATH="$root/build" LD_PRELOAD="$root/build/libsetupapi.so")

case "${1:-start}" in
test)
    "${board[@]}" dotnet test tests/Tests.csproj
    ;;
start)
    dotnet build Program.csproj -v q -nologo
    cp stubs/service.json bin/Debug/net48/
    python3 stubs/server.py --mode "${2:-staging}" --cert stubs/tls.pem --key stubs/tls.key &
    server=$!
    trap 'kill $server ${xvfb:-}' EXIT
    # the registered board of stubs/boards.json unless ALVONIX_RX_BOARD says otherwise ("" for no board)
    export ALVONIX_RX_BOARD=${ALVONIX_RX_BOARD-0123456789ABCDEF01234567,abababababababababababababababababababababababababababababababab,000102030405060708090a0b0c0d0e0f}
    "${board[@]}" mono bin/Debug/net48/Program.exe
    ;;
*)
    echo "usage: ./run.sh test | ./run.sh start [production]" >&2
    exit 2
    ;;
esac
