#!/usr/bin/env bash
# Installs what ElraLix and its stand-ins need on Debian, and points this machine at the
# stand-ins: hosts entries for the CRM and the SQL Server instance (lpc:.), the stand-in Windows
# account for NTLM, and the stand-in CA that signs the CRM's certificate, added to the machine's
# (and Mono's) trust.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-complete xvfb ca-certificates ca-certificates-mono openssl gss-ntlmssp"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
grep -q '^127\.0\.0\.1 sales-crm\.example$' /etc/hosts || echo '127.0.0.1 sales-crm.example' >> /etc/hosts
grep -q '^127\.0\.0\.1 lpc:\.$' /etc/hosts || echo '127.0.0.1 lpc:.' >> /etc/hosts
run=stubs/run; mkdir -p $run
# The stand-in Windows account whose NTLM token Integrated Security sends (NTLM_USER_FILE).
echo 'SHOP:autocount-reader:stand-in' > $run/ntlm-users
if [ ! -f $run/crm.crt ] || [ ! -f /usr/local/share/ca-certificates/elralix-stand-in-ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ElraLix stand-in CA" \
    -keyout $run/ca.key -out $run/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=sales-crm.example" -keyout $run/crm.key -out $run/crm.csr 2>/dev/null
  printf 'subjectAltName=DNS:sales-crm.example\nextendedKeyUsage=serverAuth\n' > $run/crm.ext
  openssl x509 -req -in $run/crm.csr -CA $run/ca.crt -CAkey $run/ca.key -CAcreateserial -days 3650 \
    -extfile $run/crm.ext -out $run/crm.crt 2>/dev/null
  cp $run/ca.crt /usr/local/share/ca-certificates/elralix-stand-in-ca.crt
  update-ca-certificates >/dev/null
fi
