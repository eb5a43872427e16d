#!/bin/sh
# Starts the stand-ins in the background on loopback and prints their PIDs:
#   tdx_server.py  — 通达信 7709 (main + money pool) on TDX_PORT, 7727 ExHq on EXHQ_PORT
#   http_server.py — the author's endpoints, AI, push sinks on HTTP_PORT; public feeds on HTTPS_PORT (443)
# As root it first runs setup_hosts.sh (hosts file + local CA; STUB_NO_HOSTS=1 skips it).
# With a program data folder (the program's AppConfig.BaseDir: CHANALERT_HOME or the exe folder) it writes
# auth.ini there (url = this licence stand-in, which always refuses) and sets TdxHosts/ExHqHosts in config.xml,
# and TdxDir (the 通达信 folder: its T0002/hq_cache industry table) to the data folder's tdx/.
# Usage: start.sh [program data folder]
# Env: STUB_TDX_PORT / STUB_EXHQ_PORT / STUB_HTTP_PORT / STUB_HTTPS_PORT override the ports below,
#      STUB_DATA (data folder, default stubs/data), STUB_CLOCK (live | data | YYYY-MM-DDTHH:MM),
#      STUB_STATE (posted data, default /tmp/chanalert-stubs-state), STUB_RUN (pid/log folder, default /tmp/chanalert-stubs)
# Stop: stop.sh
HERE=$(cd "$(dirname "$0")" && pwd)
# ---- ports (the one place they are fixed) ----
TDX_PORT=${STUB_TDX_PORT:-17709}
EXHQ_PORT=${STUB_EXHQ_PORT:-17727}
HTTP_PORT=${STUB_HTTP_PORT:-18891}
HTTPS_PORT=${STUB_HTTPS_PORT:-443}
# ----
DATA=${STUB_DATA:-$HERE/data}
CLOCK=${STUB_CLOCK:-live}
STATE=${STUB_STATE:-/tmp/chanalert-stubs-state}
RUN=${STUB_RUN:-/tmp/chanalert-stubs}
CERT_DIR=${STUB_CERT_DIR:-/etc/chanalert-stubs}
APP_KEY=${STUB_APP_KEY:-chanalert-local-stub-key}
mkdir -p "$RUN" "$STATE"

sh "$HERE/stop.sh" >/dev/null 2>&1

if [ "$(id -u)" = 0 ] && [ -z "$STUB_NO_HOSTS" ]; then
    sh "$HERE/setup_hosts.sh" || echo "start.sh: setup_hosts.sh failed; public HTTPS names will not resolve" >&2
fi
HTTPS_ARGS=""
if [ -r "$CERT_DIR/server.crt" ] && [ -r "$CERT_DIR/server.key" ]; then
    if [ "$(id -u)" != 0 ] && [ "$HTTPS_PORT" -lt 1024 ]; then
        echo "start.sh: not root, HTTPS not started (port $HTTPS_PORT)" >&2
    else
        HTTPS_ARGS="--https-port $HTTPS_PORT --cert $CERT_DIR/server.crt --key $CERT_DIR/server.key"
    fi
else
    echo "start.sh: no certificate in $CERT_DIR (run setup_hosts.sh as root); HTTPS not started" >&2
fi

nohup python3 "$HERE/tdx_server.py" "$TDX_PORT" --exhq-port "$EXHQ_PORT" --data "$DATA" --clock "$CLOCK" \
    > "$RUN/tdx.log" 2>&1 &
echo $! > "$RUN/tdx.pid"
# shellcheck disable=SC2086
nohup python3 "$HERE/http_server.py" --port "$HTTP_PORT" $HTTPS_ARGS --data "$DATA" --state "$STATE" --clock "$CLOCK" \
    > "$RUN/http.log" 2>&1 &
echo $! > "$RUN/http.pid"

# wait until the ports answer
python3 - "$TDX_PORT" "$EXHQ_PORT" "$HTTP_PORT" <<'PY'
import socket, sys, time
for p in sys.argv[1:]:
    for _ in range(50):
        try:
            socket.create_connection(("127.0.0.1", int(p)), 0.2).close()
            break
        except OSError:
            time.sleep(0.1)
    else:
        sys.stderr.write("start.sh: port %s not answering, see logs\n" % p)
PY

for n in tdx http; do
    if ! kill -0 "$(cat "$RUN/$n.pid")" 2>/dev/null; then
        echo "start.sh: ${n}_server.py exited (port taken?):" >&2
        tail -n 2 "$RUN/$n.log" >&2
    fi
done

if [ -n "$1" ]; then
    mkdir -p "$1"
    printf 'url=http://127.0.0.1:%s/Verifyfile/api.php\napp_key=%s\n' "$HTTP_PORT" "$APP_KEY" > "$1/auth.ini"
    python3 - "$1/config.xml" "127.0.0.1:$TDX_PORT" "127.0.0.1:$EXHQ_PORT" "$(cd "$DATA" && pwd)/tdx" <<'PY'
import os, sys
import xml.etree.ElementTree as ET
path, tdx, exhq, tdxdir = sys.argv[1:]
if os.path.exists(path):
    tree = ET.parse(path)
    root = tree.getroot()
else:
    root = ET.Element("AppConfig")
    tree = ET.ElementTree(root)
for name, val in (("TdxHosts", tdx), ("ExHqHosts", exhq), ("TdxDir", tdxdir)):
    el = root.find(name)
    if el is None:
        el = ET.SubElement(root, name)
    el.text = val
tree.write(path, encoding="utf-8", xml_declaration=True)
PY
    echo "wrote $1/auth.ini and TdxHosts/ExHqHosts/TdxDir in $1/config.xml"
fi
echo "tdx_server  pid $(cat "$RUN/tdx.pid")  127.0.0.1:$TDX_PORT (7709 main+money) 127.0.0.1:$EXHQ_PORT (7727 ExHq)  log $RUN/tdx.log"
echo "http_server pid $(cat "$RUN/http.pid")  http://127.0.0.1:$HTTP_PORT${HTTPS_ARGS:+  https :$HTTPS_PORT}  log $RUN/http.log"
echo "data $DATA  clock $CLOCK  state $STATE"
