#!/bin/sh
# Stops the stand-ins that start.sh started, by the PIDs it recorded (nothing else is touched).
RUN=${STUB_RUN:-/tmp/chanalert-stubs}
for n in tdx http; do
    f="$RUN/$n.pid"
    [ -s "$f" ] || continue
    pid=$(cat "$f")
    if kill -0 "$pid" 2>/dev/null && grep -q "${n}_server.py" "/proc/$pid/cmdline" 2>/dev/null; then
        kill "$pid" && echo "stopped $n pid $pid"
    fi
    rm -f "$f"
done
