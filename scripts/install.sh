#!/usr/bin/env bash
# What builds, tests and runs need from Debian: Mono to run the net48 build, Xvfb for Windows
# Forms, ca-certificates-mono and openssl for the stand-in's local CA. The dotnet SDK is on the machine.
set -euo pipefail
need=(mono-complete xvfb xauth ca-certificates-mono openssl)
missing=()
for p in "${need[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi
