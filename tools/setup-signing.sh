#!/bin/sh
# Makes the development code-signing certificate (CN=Tallavel) that the build signs the module
# DLLs with, and makes this machine trust it (Mono's machine store). Needs Mono's makecert,
# cert2spc and certmgr; run it as root, before building. Safe to run again.
# The certificate and its key stay in tools/signing/, which git ignores: never commit them.
set -e
dir="$(cd "$(dirname "$0")" && pwd)/signing"
mkdir -p "$dir"
if [ ! -f "$dir/tallavel.spc" ] || [ ! -f "$dir/tallavel.pvk" ]; then
    # Code-signing certificate (EKU 1.3.6.1.5.5.7.3.3), self-signed.
    makecert -r -n "CN=Tallavel" -eku 1.3.6.1.5.5.7.3.3 -sv "$dir/tallavel.pvk" "$dir/tallavel.cer" >/dev/null
    cert2spc "$dir/tallavel.cer" "$dir/tallavel.spc" >/dev/null
fi
certmgr -add -c -m Trust "$dir/tallavel.cer" >/dev/null
echo "Module signing certificate ready in $dir and trusted on this machine"
