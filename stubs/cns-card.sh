#!/usr/bin/env bash
# Stand-in for a smart card (CNS) and its issuer: makes in DIR a test CA, a server certificate for
# localhost (used by stubs/fse_server.py) and the card's certificate with serial SERIAL (hex), then
# puts the card's certificate and key into the current user's Mono personal store and trusts the CA
# for Mono's TLS. Both honour XDG_CONFIG_HOME.
# Usage: cns-card.sh DIR SERIAL
set -euo pipefail
dir=$1 serial=$2
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=FSE Test CA"
sign() { # name subject serial extensions
  openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "$2"
  openssl x509 -req -in "$1.csr" -CA ca.pem -CAkey ca.key -set_serial "0x$3" -days 3650 \
    -out "$1.pem" -extfile <(printf '%s\n' "$4")
}
sign server "/CN=localhost" 01 "subjectAltName=DNS:localhost,IP:127.0.0.1
extendedKeyUsage=serverAuth"
full() { # key: every private part of the 2048-bit key at its full length
  openssl rsa -in "$1" -traditional -outform DER | openssl asn1parse -inform DER |
    awk -F: '/INTEGER/ { n++; if (n > 3 && length($NF) != (n == 4 ? 512 : 256)) bad = 1 } END { exit bad || n != 9 }'
}
# Mono's store loses a private key with a part a byte short (about one in fifty): make the card again.
until full card.key 2>/dev/null; do
  sign card "/C=IT/SN=ROSSI/GN=MARIO/serialNumber=IT:RSSMRA80A01F839X/CN=RSSMRA80A01F839X" \
    "$serial" "extendedKeyUsage=clientAuth"
done
openssl pkcs12 -export -in card.pem -inkey card.key -out card.pfx -passout pass:cns \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p cns My card.pfx
cert-sync --user ca.pem
