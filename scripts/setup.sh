#!/usr/bin/env bash
# One-time setup of this machine (run as root): Mono, the stand-ins' packages, /etc/hosts lines
# that point the cloud servers' names at this machine, and the stand-ins' test certificates.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-devel mono-4.0-service libgdiplus ca-certificates-mono libmono-sqlite4.0-cil >/dev/null
hosts="sql.hazelcloud.example clouddb.example cloudsql.example sqlhost.example cloud-sql.example"
grep -q "hazel cloud stand-ins" /etc/hosts || echo "127.0.0.1 $hosts # hazel cloud stand-ins" >> /etc/hosts
apt-get install -y -qq python3-aiosmtpd openssl >/dev/null
# The SMTP stand-in's certificate for localhost, signed by a test CA that this machine trusts.
pki=/etc/hazel-test-pki
if [ ! -f "$pki/localhost.crt" ]; then
    mkdir -p "$pki"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Hazel test CA" -keyout "$pki/ca.key" -out "$pki/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$pki/localhost.key" -out "$pki/localhost.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' >"$pki/san.ext"
    openssl x509 -req -days 3650 -in "$pki/localhost.csr" -CA "$pki/ca.crt" -CAkey "$pki/ca.key" -CAcreateserial -extfile "$pki/san.ext" -out "$pki/localhost.crt" 2>/dev/null
    cp "$pki/ca.crt" /usr/local/share/ca-certificates/hazel-test-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi
# The SQL Server stand-in's certificate for the cloud servers' names, signed by the same CA.
if [ ! -f "$pki/sql.pfx" ]; then
    openssl req -newkey rsa:2048 -nodes -subj "/CN=sql.hazelcloud.example" -keyout "$pki/sql.key" -out "$pki/sql.csr" 2>/dev/null
    printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $hosts)DNS:localhost" >"$pki/sql.ext"
    openssl x509 -req -days 3650 -in "$pki/sql.csr" -CA "$pki/ca.crt" -CAkey "$pki/ca.key" -CAcreateserial -extfile "$pki/sql.ext" -out "$pki/sql.crt" 2>/dev/null
    openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in "$pki/sql.crt" -inkey "$pki/sql.key" -passout pass: -out "$pki/sql.pfx"
fi
