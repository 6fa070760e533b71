#!/bin/sh
# Setup for the update-server STAND-IN, made once: a CA and a certificate for updates.example (openssl)
# in /etc/update-server, the CA trusted (update-ca-certificates; Debian's ca-certificates-mono copies
# it into Mono's store), and updates.example mapped to 127.0.0.1 in /etc/hosts.
set -e
dir=/etc/update-server
if [ ! -f $dir/updates.example.crt ]; then
  mkdir -p $dir && cd $dir
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Update server stand-in CA" -keyout ca.key -out ca.crt
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout updates.example.key -out updates.example.csr
  printf 'subjectAltName=DNS:updates.example\n' > san.ext
  openssl x509 -req -in updates.example.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out updates.example.crt
  cp ca.crt /usr/local/share/ca-certificates/update-server-stand-in-ca.crt
  update-ca-certificates
fi
grep -q ' updates.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
