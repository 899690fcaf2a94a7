#!/bin/sh
# Stand-in for a pair of USB serial adapters joined by a null-modem cable (a device, not rebuilt):
# a socat pseudo-terminal pair linked at /dev/ttyUSB90 and /dev/ttyUSB91, so the program's port
# list shows both ends, and the command given is run with serialshim.so preloaded so that Mono's
# SerialPort can open them. A pair already up is reused; one started here ends with the command.
# Usage: stubs/serial-pair.sh COMMAND [ARGS...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
lib="$here/serialshim.so"
[ "$lib" -nt "$here/serialshim.c" ] || gcc -shared -fPIC -O2 -o "$lib" "$here/serialshim.c" -ldl
if ! [ -e /dev/ttyUSB90 ] || ! [ -e /dev/ttyUSB91 ]; then
    rm -f /dev/ttyUSB90 /dev/ttyUSB91
    socat pty,raw,echo=0,link=/dev/ttyUSB90 pty,raw,echo=0,link=/dev/ttyUSB91 &
    pair=$!
    trap 'kill $pair 2>/dev/null' EXIT INT TERM
    for i in 1 2 3 4 5 6 7 8 9 10; do [ -e /dev/ttyUSB91 ] && break; sleep 0.5; done
fi
LD_PRELOAD="$lib${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
