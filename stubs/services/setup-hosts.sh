#!/bin/bash
# Stand-in for the Internet's part in reaching Pulse 1993's update server and account API: makes the
# names the code uses unchanged (studio-updates.example, Studio.cs updateOrigin; updates.example,
# Studio.Types.cs/Studio.Account.cs) resolve to 127.0.0.1 and carry a certificate that Mono and curl
# trust.
# Run as root; safe to run again (keeps an existing CA and certificate while they are valid).
#   1. adds "127.0.0.1 <name>" to /etc/hosts for each name that is missing;
#   2. creates a local certificate authority and a server certificate for both names (and localhost,
#      127.0.0.1) under $GALVATIA_STUBS/tls (default /tmp/galvatia-stubs/tls): ca.crt, ca.key,
#      server.crt, server.key - updates.py reads server.crt/server.key from there;
#   3. trusts the CA system-wide (/usr/local/share/ca-certificates + update-ca-certificates, for curl
#      and openssl) and in Mono's store (cert-sync of the system bundle, which now holds the CA).
set -euo pipefail
STUBS="${GALVATIA_STUBS:-/tmp/galvatia-stubs}"
TLS="$STUBS/tls"
NAMES="studio-updates.example updates.example"
mkdir -p "$TLS"

for name in $NAMES; do
    if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]+(.*[[:space:]])?$name([[:space:]]|\$)" /etc/hosts; then
        echo "127.0.0.1 $name" >> /etc/hosts
    fi
done

cd "$TLS"
if [ ! -s ca.crt ] || [ ! -s ca.key ] || ! openssl x509 -in ca.crt -noout -checkend 86400 >/dev/null; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -subj "/CN=Galvatia stand-in CA" -keyout ca.key -out ca.crt \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f server.crt server.key
fi
if [ ! -s server.crt ] || [ ! -s server.key ] || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 \
    || ! openssl x509 -in server.crt -noout -checkend 86400 >/dev/null; then
    cat > server.ext <<EOF
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:studio-updates.example,DNS:updates.example,DNS:localhost,IP:127.0.0.1
EOF
    openssl req -new -newkey rsa:2048 -nodes -sha256 -subj "/CN=studio-updates.example" \
        -keyout server.key -out server.csr 2>/dev/null
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
        -extfile server.ext -out server.crt 2>/dev/null
    rm -f server.csr
fi
chmod 600 ca.key server.key

# System trust (curl, openssl), then Mono's own store from the same bundle.
ANCHOR=/usr/local/share/ca-certificates/galvatia-stand-in-ca.crt
if ! cmp -s ca.crt "$ANCHOR"; then
    mkdir -p "$(dirname "$ANCHOR")"
    cp ca.crt "$ANCHOR"
    update-ca-certificates >/dev/null 2>&1
fi
if ! grep -qF "$(sed -n 2p ca.crt)" /etc/ssl/certs/ca-certificates.crt; then
    echo "setup-hosts: the CA did not reach /etc/ssl/certs/ca-certificates.crt" >&2
    exit 1
fi
# cert-sync keeps Mono's store (/usr/share/.mono/new-certs/Trust, PEM; certs/Trust, DER) in step.
if ! grep -rqF "$(sed -n 2p ca.crt)" /usr/share/.mono/new-certs/Trust 2>/dev/null; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
if ! grep -rqF "$(sed -n 2p ca.crt)" /usr/share/.mono/new-certs/Trust 2>/dev/null; then
    echo "setup-hosts: cert-sync did not add the CA to Mono's store" >&2
    exit 1
fi
echo "setup-hosts: $NAMES -> 127.0.0.1; certificates in $TLS; CA trusted by the system and Mono"
