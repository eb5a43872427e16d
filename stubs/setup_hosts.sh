#!/bin/sh
# Stand-in setup, run as root: maps the public host names in stubs/hosts.txt to 127.0.0.1 in /etc/hosts, makes a
# local CA and one server certificate carrying every name as a SAN (openssl), and installs the CA into the system
# store (update-ca-certificates) and Mono's store (cert-sync), so HTTPS calls to those names reach http_server.py.
# Idempotent: the hosts block is replaced, the CA is kept, the server certificate is remade only when the name
# list changes. Files go to $STUB_CERT_DIR (default /etc/chanalert-stubs).
# Undo: setup_hosts.sh --remove (drops the hosts block and the CA from both stores).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
CERT_DIR=${STUB_CERT_DIR:-/etc/chanalert-stubs}
CA_NAME=chanalert-stubs-ca
BEGIN='# >>> chanalert stubs'
END='# <<< chanalert stubs'
NAMES=$(grep -v '^[[:space:]]*#' "$HERE/hosts.txt" | tr -s ' \t\r\n' ' ' | sed 's/^ //;s/ $//')

if [ "$(id -u)" != 0 ]; then echo "setup_hosts.sh: run as root" >&2; exit 1; fi

# /etc/hosts may be a bind mount: rewrite it in place instead of replacing the file
strip_block() { sed "/^$BEGIN\$/,/^$END\$/d" /etc/hosts; }
if [ "$1" = "--remove" ]; then
    tmp=$(mktemp); strip_block > "$tmp"; cat "$tmp" > /etc/hosts; rm -f "$tmp"
    rm -f "/usr/local/share/ca-certificates/$CA_NAME.crt"
    update-ca-certificates --fresh >/dev/null 2>&1 || true
    if command -v cert-sync >/dev/null 2>&1; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true; fi
    echo "stand-in hosts block and CA removed (Mono keeps already synced certificates until its store is cleared)"
    exit 0
fi

tmp=$(mktemp)
strip_block > "$tmp"
{ echo "$BEGIN"; echo "127.0.0.1 $NAMES"; echo "$END"; } >> "$tmp"
cat "$tmp" > /etc/hosts
rm -f "$tmp"

mkdir -p "$CERT_DIR"
cd "$CERT_DIR"
if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=ChanAlert Stub Local CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout ca.key -out ca.crt 2>/dev/null
    rm -f server.crt
fi
SAN="IP:127.0.0.1,DNS:localhost"
for n in $NAMES; do SAN="$SAN,DNS:$n"; done
if [ ! -s server.crt ] || [ "$(cat names.txt 2>/dev/null)" != "$SAN" ]; then
    printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' "$SAN" > server.ext
    openssl req -new -newkey rsa:2048 -nodes -subj "/CN=chanalert-stubs" -keyout server.key -out server.csr 2>/dev/null
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
        -extfile server.ext -out server.crt 2>/dev/null
    echo "$SAN" > names.txt
    rm -f server.csr
fi
chmod 644 ca.crt server.crt server.key   # local test key, read by http_server.py

mkdir -p /usr/local/share/ca-certificates
if ! cmp -s ca.crt "/usr/local/share/ca-certificates/$CA_NAME.crt"; then
    cp ca.crt "/usr/local/share/ca-certificates/$CA_NAME.crt"
fi
update-ca-certificates >/dev/null 2>&1 || echo "setup_hosts.sh: update-ca-certificates failed" >&2
if command -v cert-sync >/dev/null 2>&1; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || echo "setup_hosts.sh: cert-sync failed" >&2
else
    echo "setup_hosts.sh: cert-sync not found (Mono not installed?); Mono will not trust the stand-in CA" >&2
fi
echo "hosts mapped: $(echo $NAMES | wc -w) names -> 127.0.0.1; certificate $CERT_DIR/server.crt"
