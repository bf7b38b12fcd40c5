"""FTP server for the tests, on pyftpdlib: plain, explicit FTPS or implicit FTPS.

Usage: ftp_server.py ROOT USER PASSWORD plain|explicit|implicit [CERT.pem]
Listens on a free port of 127.0.0.1 and prints it, then serves until stdin closes, so it
ends with the test run that started it.
"""
import os
import sys
import threading
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, user, password, mode = sys.argv[1:5]


class ImplicitTLSHandler(TLS_FTPHandler):
    """Implicit FTPS: TLS from the first byte, before the greeting."""

    def handle(self):
        self.secure_connection(self.ssl_context)
        super().handle()


handler = {"plain": FTPHandler, "explicit": TLS_FTPHandler, "implicit": ImplicitTLSHandler}[mode]
if mode != "plain":
    handler.certfile = sys.argv[5]
handler.authorizer = DummyAuthorizer()
handler.authorizer.add_user(user, password, root, perm="elradfmwMT")
server = FTPServer(("127.0.0.1", 0), handler)
print(server.address[1], flush=True)
threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
server.serve_forever()
