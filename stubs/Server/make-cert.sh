#!/usr/bin/env bash
# Stand-in for the data platform's public TLS certificate: makes a small local CA and a server
# certificate for localhost/127.0.0.1 signed by it, trusts the CA on this machine (system store for
# .NET, Mono's store through cert-sync), and writes certs/localhost.pfx for the stand-in's HTTPS port.
# Idempotent: an existing, still valid certificate is kept; the trust steps are re-applied.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="$here/certs"
mkdir -p "$out"
cd "$out"

ca_name="meltano-standin-ca"
days=825

if [[ -f localhost.pfx && -f localhost.crt && -f "$ca_name.crt" ]] \
    && openssl x509 -checkend 86400 -noout -in localhost.crt >/dev/null 2>&1 \
    && openssl verify -CAfile "$ca_name.crt" localhost.crt >/dev/null 2>&1; then
    echo "Certificate present: $out/localhost.pfx"
else
    echo "Creating CA and localhost certificate in $out"
    openssl req -x509 -newkey rsa:2048 -sha256 -days "$days" -nodes \
        -keyout "$ca_name.key" -out "$ca_name.crt" \
        -subj "/CN=MELTANO stand-in local CA" \
        -addext "basicConstraints=critical,CA:TRUE,pathlen:0" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null

    openssl req -newkey rsa:2048 -sha256 -nodes \
        -keyout localhost.key -out localhost.csr -subj "/CN=localhost" 2>/dev/null

    cat > localhost.ext <<'EOF'
basicConstraints=critical,CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost,IP:127.0.0.1
EOF
    openssl x509 -req -in localhost.csr -CA "$ca_name.crt" -CAkey "$ca_name.key" -CAcreateserial \
        -days "$days" -sha256 -extfile localhost.ext -out localhost.crt 2>/dev/null
    rm -f localhost.csr localhost.ext "$ca_name.srl"

    # PFX without a password, holding the server certificate, its key and the CA.
    openssl pkcs12 -export -out localhost.pfx -inkey localhost.key -in localhost.crt \
        -certfile "$ca_name.crt" -passout pass: -name localhost
fi

# Trust the CA machine-wide (.NET on Linux reads the OpenSSL store) and in Mono's store.
if [[ $(id -u) -eq 0 ]]; then sudo=""; elif command -v sudo >/dev/null; then sudo="sudo"; else sudo=""; fi
if [[ -d /usr/local/share/ca-certificates ]] && command -v update-ca-certificates >/dev/null; then
    if ! cmp -s "$ca_name.crt" "/usr/local/share/ca-certificates/$ca_name.crt"; then
        $sudo cp "$ca_name.crt" "/usr/local/share/ca-certificates/$ca_name.crt"
        $sudo update-ca-certificates >/dev/null 2>&1
        echo "CA added to the system trust store"
    else
        echo "CA already in the system trust store"
    fi
else
    echo "No update-ca-certificates here: trust $out/$ca_name.crt by hand" >&2
fi

if command -v cert-sync >/dev/null; then
    bundle=/etc/ssl/certs/ca-certificates.crt
    [[ -f $bundle ]] || bundle="$out/$ca_name.crt"
    $sudo cert-sync --quiet "$bundle" >/dev/null 2>&1 || $sudo cert-sync "$bundle" >/dev/null
    echo "Mono certificate store synced"
fi

echo "HTTPS certificate: $out/localhost.pfx"
