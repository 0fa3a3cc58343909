#!/usr/bin/env bash
# One-time setup of this machine (run as root): Mono and the stand-ins' packages.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-devel mono-4.0-service libgdiplus ca-certificates-mono libmono-sqlite4.0-cil >/dev/null
