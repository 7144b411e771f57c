#!/bin/sh
# Makes the TLS certificate of the stand-in agent server (stubs/agent_server.py): self-signed, for
# CN/SAN localhost, written beside this script (git-ignored), and trusts it for Mono (cert-sync --user).
# Run it once per machine before the tests; it keeps an existing certificate.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
cert="$dir/agent_server_cert.pem"
key="$dir/agent_server_key.pem"
if [ ! -f "$cert" ] || [ ! -f "$key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -keyout "$key" -out "$cert" 2>/dev/null
fi
# Run twice: when an older localhost certificate is replaced, Mono's BTLS store files both under the
# same subject hash and the first run removes the new file with the old one; the second adds it back.
cert-sync --quiet --user "$cert"
cert-sync --quiet --user "$cert"
