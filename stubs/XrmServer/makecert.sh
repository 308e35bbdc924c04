#!/bin/bash
# Makes a self-signed certificate for localhost, once, and installs it for Mono: for the stand-in
# server's https port (the argument, 5556 by default) and for the client's trust.
set -e
port=${1:-5556}
dir=~/.config/.mono/httplistener
work=$(mktemp -d)
mkdir -p "$dir"
if [ ! -f "$dir/$port.cer" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
        -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
    openssl x509 -in "$work/cert.pem" -outform DER -out "$dir/$port.cer"
    openssl rsa -in "$work/key.pem" -outform PVK -pvk-none -out "$dir/$port.pvk" 2>/dev/null
fi
# Trusting the same certificate again changes nothing, while a new one for localhost would take the
# old one's place in Mono's store, so the installed one is reused.
openssl x509 -inform DER -in "$dir/$port.cer" -out "$work/cert.pem"
cert-sync --quiet --user "$work/cert.pem"
rm -r "$work"
