#!/usr/bin/python3
# Stand-in for the GersangLauncher's FTP server (ftp://upload.example:20021/PatchFile/Gersang_Client/):
# Debian's python3-pyftpdlib serving a folder on 127.0.0.1. Sessions start in binary mode (as IIS does)
# because Mono's FtpWebRequest sends SIZE without TYPE I and pyftpdlib refuses SIZE in ASCII mode.
# Prints the port it listens on, then serves until killed.
import argparse
import logging

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class BinaryHandler(FTPHandler):
    def on_connect(self):
        self._current_type = "i"


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("-d", "--directory", required=True)
    ap.add_argument("-p", "--port", type=int, default=2121, help="0 picks a free port")
    ap.add_argument("-u", "--username", help="default: anonymous only")
    ap.add_argument("-P", "--password", default="")
    args = ap.parse_args()

    authorizer = DummyAuthorizer()
    if args.username:
        authorizer.add_user(args.username, args.password, args.directory, perm="elr")
    else:
        authorizer.add_anonymous(args.directory)
    BinaryHandler.authorizer = authorizer

    logging.basicConfig(level=logging.WARNING)
    server = FTPServer(("127.0.0.1", args.port), BinaryHandler)
    print(server.address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
