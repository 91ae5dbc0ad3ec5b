#!/usr/bin/env python3
"""Stand-in POP3 server for MHttp's mail command (Pop3Manager), standard library only.

No POP3 server that Debian serves answers in the exact words Pop3Manager checks, so this one
serves a mailbox folder: each file in it is one mail (CRLF lines). DELE marks a mail, QUIT
removes the marked files.
usage: pop3d.py PORT USER PASSWORD MAILBOX_DIR
"""
import os
import socketserver
import sys

PORT, USER, PASSWORD, MAILBOX = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]


class Pop3Handler(socketserver.StreamRequestHandler):
    def say(self, *lines):
        # one write per answer: Pop3Manager parses what one receive brings
        self.wfile.write(b"".join((l if isinstance(l, bytes) else l.encode("latin-1")) + b"\r\n" for l in lines))

    def handle(self):
        self.say("+OK stand-in POP3 server ready.")
        user, logged_in, mails, deleted = None, False, [], set()
        for raw in self.rfile:
            cmd, _, arg = raw.decode("latin-1").strip().partition(" ")
            cmd = cmd.upper()
            if cmd == "USER":
                user = arg
                self.say("+OK please send PASS command")
            elif cmd == "PASS":
                if user != USER or arg != PASSWORD:
                    self.say("-ERR authentication failed")
                    return
                logged_in = True
                names = sorted(os.listdir(MAILBOX))
                mails = [os.path.join(MAILBOX, n) for n in names if os.path.isfile(os.path.join(MAILBOX, n))]
                self.say("+OK %s is welcome here" % user)
            elif not logged_in and cmd != "QUIT":
                self.say("-ERR not logged in")
            elif cmd == "LIST":
                live = [i for i in range(len(mails)) if i not in deleted]
                self.say("+OK %d messages" % len(live),
                         *["%d %d" % (i + 1, os.path.getsize(mails[i])) for i in live], ".")
            elif cmd in ("RETR", "DELE"):
                try:
                    i = int(arg) - 1
                    path = mails[i]
                    if i < 0 or i in deleted:
                        raise IndexError
                except (ValueError, IndexError):
                    self.say("-ERR no such message")
                    continue
                if cmd == "DELE":
                    deleted.add(i)
                    self.say("+OK")
                    continue
                with open(path, "rb") as f:
                    data = f.read()
                lines = data.split(b"\r\n")
                if lines and lines[-1] == b"":
                    lines.pop()
                self.say("+OK %d octets" % len(data),
                         *[b"." + l if l.startswith(b".") else l for l in lines], ".")
            elif cmd == "QUIT":
                for i in deleted:
                    os.remove(mails[i])
                self.say("+OK %s POP3 server signing off." % user)
                return
            else:
                self.say("-ERR unknown command")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True


if __name__ == "__main__":
    with Server(("127.0.0.1", PORT), Pop3Handler) as server:
        server.serve_forever()
