#!/bin/sh
# Creates the self-signed certificate CN=localhost for the service and installs it for Mono: its
# key for the HTTPS port (httpcfg), the certificate in LocalMachine My (certmgr), where
# ServiceHost.GetCertificateBySubject finds it, and trusted system-wide. Run as root, once a port.
set -e
port=${1:-8443}
if [ -f ~/.config/.mono/httplistener/$port.cer ]; then
    echo "A certificate for port $port is installed already."
    exit 0
fi
dir=$(mktemp -d)
cd "$dir"
makecert -r -n "CN=localhost" -sv key.pvk cert.cer
httpcfg -add -port "$port" -cert cert.cer -pvk key.pvk
certmgr -add -c -m My cert.cer
openssl x509 -inform der -in cert.cer -out /usr/local/share/ca-certificates/cddataservice-$port.crt
update-ca-certificates
