#!/bin/bash
# Part of the setup of the SMTP stand-in (smtpserver.py) that the error-report mail is sent to.
# Usage: smtp-cert.sh DIR
# Makes DIR and, unless they already exist, a self-signed certificate for CN=localhost
# (subjectAltName DNS:localhost, IP:127.0.0.1) as DIR/cert.pem with its key DIR/key.pem.
# Then adds the certificate to the current user's Mono trust store (cert-sync --user), so that
# Mono's SmtpClient with EnableSsl accepts the STARTTLS handshake. The user store lives under
# $XDG_CONFIG_HOME/.mono (default $HOME/.config/.mono), so run this with the same HOME /
# XDG_CONFIG_HOME as the Mono program that sends the mail.
set -euo pipefail

if [ $# -ne 1 ]; then
    echo "usage: $0 DIR" >&2
    exit 2
fi
dir=$1
mkdir -p "$dir"

if [ ! -f "$dir/cert.pem" ] || [ ! -f "$dir/key.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 \
        -keyout "$dir/key.pem" -out "$dir/cert.pem" \
        -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" 2>/dev/null
    chmod 600 "$dir/key.pem"
fi

# A second run adds the certificate where the first one only removed an older localhost
# certificate that has the same subject.
cert-sync --user "$dir/cert.pem"
cert-sync --user "$dir/cert.pem"
