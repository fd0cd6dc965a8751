#!/usr/bin/env bash
# Stand-in for the back-end site that the web adaptor talks to (not the real product).
# Makes the stand-in's HTTPS certificates in stubs/certs/ (never committed) and makes this machine
# trust them. Safe to run again: it only makes what is missing, out of date or not signed by the CA.
#   ca.key, ca.crt           local certificate authority (keep ca.key: other scripts may sign with it)
#   localhost.crt/.key/.pfx  server certificate for localhost, 127.0.0.1 and 127.0.0.2 (PFX: empty password)
set -euo pipefail

certs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/certs"
mkdir -p "$certs"
cd "$certs"

if [[ ! -s ca.key || ! -s ca.crt ]] || ! openssl x509 -in ca.crt -noout -checkend 86400 >/dev/null; then
    echo "Making the local CA in $certs"
    openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 \
        -keyout ca.key -out ca.crt -subj "/CN=Back end stand-in local CA" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f localhost.crt localhost.pfx
fi

if [[ ! -s localhost.pfx || ! -s localhost.crt || ! -s localhost.key ]] \
    || ! openssl verify -CAfile ca.crt localhost.crt >/dev/null 2>&1 \
    || ! openssl x509 -in localhost.crt -noout -checkend 86400 >/dev/null; then
    echo "Making the localhost server certificate in $certs"
    cat > localhost.ext <<'EXT'
basicConstraints = CA:FALSE
keyUsage = critical, digitalSignature, keyEncipherment
extendedKeyUsage = serverAuth
subjectAltName = DNS:localhost, IP:127.0.0.1, IP:127.0.0.2
EXT
    openssl req -newkey rsa:2048 -sha256 -nodes -keyout localhost.key -out localhost.csr -subj "/CN=localhost" 2>/dev/null
    openssl x509 -req -sha256 -days 825 -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial \
        -extfile localhost.ext -out localhost.crt 2>/dev/null
    openssl pkcs12 -export -out localhost.pfx -inkey localhost.key -in localhost.crt -certfile ca.crt -passout pass:
    rm -f localhost.csr localhost.ext
fi
chmod 600 ca.key localhost.key

# Trust the CA machine-wide, so .NET's HttpClient and curl accept the stand-in without -k.
trusted=/usr/local/share/ca-certificates/backend-standin-ca.crt
if ! cmp -s ca.crt "$trusted"; then
    sudo=""
    [[ "$(id -u)" != 0 ]] && sudo="sudo"
    $sudo cp ca.crt "$trusted"
    $sudo update-ca-certificates >/dev/null
    echo "This machine now trusts $certs/ca.crt"
fi
echo "Certificates ready: $certs/localhost.pfx"
