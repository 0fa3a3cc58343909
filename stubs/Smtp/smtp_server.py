#!/usr/bin/python3
"""Stand-in for the shop's SMTP server (test and local use only).

Debian's aiosmtpd does the SMTP work. This script gives it STARTTLS with a context that still
accepts TLS 1.0 (the most that Mono's SmtpClient offers), a login that accepts only the user and
password given here, and a Maildir in which every message received is kept whole.

usage: smtp_server.py PORT CERT KEY USER PASSWORD MAILDIR
"""
import ssl
import sys
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword

port, cert, key, user, password, maildir = sys.argv[1:7]

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(cert, key)


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = (isinstance(auth_data, LoginPassword)
          and auth_data.login.decode() == user and auth_data.password.decode() == password)
    return AuthResult(success=ok, handled=False)


controller = Controller(Mailbox(maildir), hostname="127.0.0.1", port=int(port), tls_context=context,
                        require_starttls=True, authenticator=authenticator, auth_required=True)
controller.start()
print("SMTP stand-in listening on 127.0.0.1:" + port, flush=True)
threading.Event().wait()
