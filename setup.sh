#!/usr/bin/env bash
# Installs what ElraLix needs on Debian to build, start and test under Mono.
set -euo pipefail
packages="mono-complete xvfb"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
