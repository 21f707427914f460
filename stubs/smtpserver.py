#!/usr/bin/python3
# A stand-in for the report mail server: a local SMTP server that the error-report mail
# (System.Net.Mail.SmtpClient with EnableSsl = true and credentials) can be sent to in tests.
# Usage: smtpserver.py PORT USER PASSWORD FOLDER CERTDIR
# Listens on 127.0.0.1:PORT, offers STARTTLS (CERTDIR/cert.pem + key.pem, see smtp-cert.sh),
# requires it, then requires AUTH LOGIN/PLAIN with exactly USER/PASSWORD (else 535).
# Every accepted mail is written as one .eml file into FOLDER: the raw message as received,
# preceded by X-Envelope-From / X-Envelope-To header lines.
# Runs in the foreground until SIGTERM/SIGINT.
# Needs Debian's python3-aiosmtpd, hence /usr/bin/python3 rather than the first python3 on PATH.
import hmac
import os
import signal
import ssl
import sys
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class Handler:
    def __init__(self, folder):
        self.folder = folder
        self.count = 0

    async def handle_DATA(self, server, session, envelope):
        self.count += 1
        name = "%s-%d-%03d.eml" % (time.strftime("%Y%m%d-%H%M%S"), os.getpid(), self.count)
        head = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (
            envelope.mail_from, ", ".join(envelope.rcpt_tos))
        tmp = os.path.join(self.folder, "." + name + ".tmp")
        with open(tmp, "wb") as f:  # write then rename, so a reader never sees half a file
            f.write(head.encode("utf-8") + envelope.original_content)
        os.replace(tmp, os.path.join(self.folder, name))
        print("smtpserver: stored %s (from %s to %s)" % (name, envelope.mail_from,
              envelope.rcpt_tos), flush=True)
        return "250 OK"


def make_authenticator(user, password):
    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = (isinstance(auth_data, LoginPassword)
              and hmac.compare_digest(auth_data.login, user.encode("utf-8"))
              and hmac.compare_digest(auth_data.password, password.encode("utf-8")))
        print("smtpserver: AUTH %s %s" % (mechanism, "ok" if ok else "refused"), flush=True)
        return AuthResult(success=ok, handled=False)  # not ok -> "535 5.7.8 ..."
    return authenticator


def main():
    if len(sys.argv) != 6:
        sys.exit("usage: smtpserver.py PORT USER PASSWORD FOLDER CERTDIR")
    port, user, password, folder, certdir = sys.argv[1:]
    os.makedirs(folder, exist_ok=True)
    ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    ctx.load_cert_chain(os.path.join(certdir, "cert.pem"), os.path.join(certdir, "key.pem"))
    ctx.set_ciphers("DEFAULT:@SECLEVEL=0")  # Mono's TLS client offers only older algorithms
    controller = Controller(
        Handler(folder), hostname="127.0.0.1", port=int(port), server_hostname="localhost",
        tls_context=ctx, require_starttls=True,
        authenticator=make_authenticator(user, password),
        auth_required=True, auth_require_tls=True)
    stop = threading.Event()
    signal.signal(signal.SIGTERM, lambda *a: stop.set())
    signal.signal(signal.SIGINT, lambda *a: stop.set())
    controller.start()
    print("smtpserver: listening on 127.0.0.1:%s, mails go to %s" % (port, folder), flush=True)
    while not stop.wait(1):
        pass
    controller.stop()


if __name__ == "__main__":
    main()
