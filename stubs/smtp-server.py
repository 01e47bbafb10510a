#!/usr/bin/python3
"""Stand-in for an SMTP server: aiosmtpd on localhost with STARTTLS on the stand-ins' certificate
(TLS 1.0 allowed, since Mono's SmtpClient offers no other), an authenticator for the one account
the runs use, and a Maildir folder for what it receives.

Usage: smtp-server.py PORT USER PASSWORD MAILDIR CERTS_FOLDER
"""
import os
import signal
import ssl
import sys

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import SMTP, AuthResult

port, user, password, maildir, certs = sys.argv[1:6]

# Mono's SmtpClient sends an HTML body as one line; accept long lines as common servers do.
SMTP.line_length_limit = 1 << 20

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(os.path.join(certs, "server.crt"), os.path.join(certs, "server.key"))


def authenticator(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login == user.encode() and auth_data.password == password.encode())


controller = Controller(Mailbox(maildir), hostname="127.0.0.1", port=int(port), tls_context=context,
                        require_starttls=True, authenticator=authenticator, auth_require_tls=True)
controller.start()
signal.sigwait({signal.SIGINT, signal.SIGTERM})
controller.stop()
