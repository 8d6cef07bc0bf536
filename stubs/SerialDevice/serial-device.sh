#!/usr/bin/env bash
# Stand-in for a serial device: a pseudo-terminal pair from socat. MixForward opens the first
# path as its RS232 port, with LD_PRELOAD="$(dirname "$0")/bin/modemlines.so" (built here from
# modemlines.c when missing) so that Mono's SerialPort can set DTR/RTS on it; the user or a test
# writes to and reads from the second path as the device. Runs until stopped.
# Usage: serial-device.sh PORT_PATH DEVICE_PATH
set -e
here="$(cd "$(dirname "$0")" && pwd)"
if [ ! -f "$here/bin/modemlines.so" ]; then
    mkdir -p "$here/bin"
    gcc -shared -fPIC -O2 -o "$here/bin/modemlines.so" "$here/modemlines.c" -ldl
fi
exec socat pty,raw,echo=0,link="$1" pty,raw,echo=0,link="$2"
