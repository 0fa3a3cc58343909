#!/usr/bin/env bash
# One-time setup of this machine (run as root): Mono, the stand-ins' packages, /etc/hosts lines
# that point the cloud servers' names at this machine.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-devel mono-4.0-service libgdiplus ca-certificates-mono libmono-sqlite4.0-cil >/dev/null
hosts="sql.hazelcloud.example clouddb.example cloudsql.example sqlhost.example cloud-sql.example"
grep -q "hazel cloud stand-ins" /etc/hosts || echo "127.0.0.1 $hosts # hazel cloud stand-ins" >> /etc/hosts
