#!/usr/bin/env bash
# Starts the service the way Mono hosts a ServiceBase program, in the foreground until it gets
# SIGTERM or SIGINT (then OnStop runs and the stand-ins beside it stop too).
#   ./start.sh [FOLDER]
# It runs in FOLDER, by default the build output src/bin/Debug/net48. A FOLDER that is given gets
# a copy of the build output first; its config.xml and devices.txt are kept when already there.
# Beside the service it starts the stand-ins of stubs/: a socat pty pair for each serial port
# that config.xml names (COMn in the folder is the service's end), the MCU board on each MCU
# port's other end (COMn.board), and leaves each AMT port's other end as COMn.term for a terminal.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/src/bin/Debug/net48"
[ -f "$out/PelreNo.exe" ] || dotnet build "$here/src/PelreNo.csproj" -v q >&2
make -s -C "$here/stubs" >&2
dir=${1:-$out}
mkdir -p "$dir"
dir=$(cd "$dir" && pwd)
if [ "$dir" != "$out" ]; then
    cp "$out"/PelreNo.exe* "$out"/PelreNo.pdb "$out"/config.xsd "$dir/"
    [ -e "$dir/config.xml" ] || cp "$out/config.xml" "$dir/"
fi
export EVDEVAN_USB_DEVICES=${EVDEVAN_USB_DEVICES:-$dir/devices.txt}
[ -e "$EVDEVAN_USB_DEVICES" ] || cp "$here/stubs/devices.txt" "$EVDEVAN_USB_DEVICES"
ln -sf /usr/lib/mono/4.5/mono-service.exe "$dir/mono-service.exe"
for lib in setupapi advapi32 user32; do ln -sf "$here/stubs/build/libwin32.so" "$dir/lib$lib.so"; done
mkdir -p "$dir/eventlog"

pids=()
stop() {
    trap - TERM INT EXIT
    if [ -n "$service" ]; then kill -TERM "$service" 2>/dev/null || true; wait "$service" || true; fi
    kill "${pids[@]}" 2>/dev/null || true
    wait 2>/dev/null || true
}
trap stop TERM INT EXIT

# Each serial port of config.xml: "MCU COM2" or "AMT COM1".
while read -r kind name; do
    [ -n "$name" ] || continue
    peer=$([ "$kind" = MCU ] && echo board || echo term)
    rm -f "$dir/$name" "$dir/$name.$peer"
    socat "pty,raw,echo=0,link=$dir/$name" "pty,raw,echo=0,link=$dir/$name.$peer" &
    pids+=($!)
    for _ in $(seq 50); do [ -e "$dir/$name" ] && [ -e "$dir/$name.$peer" ] && break; sleep 0.1; done
    if [ "$kind" = MCU ]; then
        "$here/stubs/build/mcuboard" "$dir/$name.board" "$name" &
        pids+=($!)
    fi
done < <(python3 - "$dir/config.xml" <<'EOF'
import sys, xml.etree.ElementTree as ET
root = ET.parse(sys.argv[1]).getroot()
for kind in ("MCU", "AMT"):
    for name in root.findall("./%sList/%s/SerialPort/Name" % (kind, kind)):
        print(kind, (name.text or "").strip().upper())
EOF
)

cd "$dir"
# The pipe agent's waits and reads hold thread-pool threads for as long as a client stays; a
# larger minimum pool keeps WCF replies from queueing behind them.
MONO_THREADS_PER_CPU=${MONO_THREADS_PER_CPU:-25} MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$dir/eventlog" \
LD_PRELOAD="$here/stubs/build/libwin32.so $here/stubs/build/libptyioctl.so" \
    mono ./mono-service.exe -l:"$dir/PelreNo.lock" PelreNo.exe &
service=$!
wait "$service" || true
service=
