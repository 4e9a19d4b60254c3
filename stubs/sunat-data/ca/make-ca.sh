#!/bin/sh
# Test CA + XML signing certificate for the SUNAT stand-in (stubs/Standins/SunatStandin.cs signs the CCE XMLs with
# signer.pem/signer.key; the server trusts ca.pem through GARBEBEX_ARCHIVO_TRUSTSTORE). Run from this folder to remake.
set -e
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.pem -subj "/C=PE/O=Garbebex stand-ins/CN=SUNAT stand-in test CA" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
openssl req -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr -subj "/C=PE/O=Garbebex stand-ins/CN=SUNAT stand-in CPE signer"
printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation\n' > signer.ext
openssl x509 -req -in signer.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -out signer.pem -extfile signer.ext
rm -f signer.csr signer.ext ca.srl
