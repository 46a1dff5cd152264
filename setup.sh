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
# The stand-in CA and the CRM's certificate are kept once per machine, so every checkout uses them.
certs=/var/lib/elralix-stand-ins; mkdir -p $certs
if [ ! -f $certs/crm.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ElraLix stand-in CA" \
    -keyout $certs/ca.key -out $certs/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=sales-crm.example" -keyout $certs/crm.key -out $certs/crm.csr 2>/dev/null
  printf 'subjectAltName=DNS:sales-crm.example\nextendedKeyUsage=serverAuth\n' > $certs/crm.ext
  openssl x509 -req -in $certs/crm.csr -CA $certs/ca.crt -CAkey $certs/ca.key -CAcreateserial -days 3650 \
    -extfile $certs/crm.ext -out $certs/crm.crt 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/elralix-stand-in-ca-$(sha256sum $certs/ca.crt | cut -c1-12).crt
if [ ! -f $trusted ]; then
  rm -f /usr/local/share/ca-certificates/elralix-stand-in-ca*.crt
  cp $certs/ca.crt $trusted
  update-ca-certificates >/dev/null
fi
