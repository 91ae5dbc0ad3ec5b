#!/usr/bin/env python3
"""Device stand-in for the NTT NV3 ADSL modem's telnet console (Nv3ModemGetIp), standard library only.

Answers what Nv3ModemGetIp reads: a login banner, the password prompt, the welcome prompt and
"show info wan 22" with the WAN IP. Port 23 is fixed in MHttp's code.
usage: nv3modem.py USER PASSWORD WAN_IP [HOST]
"""
import socketserver
import sys
import time

USER, PASSWORD, WAN_IP = sys.argv[1], sys.argv[2], sys.argv[3]
HOST = sys.argv[4] if len(sys.argv) > 4 else "127.0.0.1"


class Nv3Handler(socketserver.StreamRequestHandler):
    def send(self, text):
        self.wfile.write(text.encode("ascii"))

    def line(self):
        return self.rfile.readline().decode("ascii", "replace").strip()

    def handle(self):
        self.send("\r\nADSL MODEM NV3 (stand-in)\r\nCopyright NTT stand-in\r\n\r\nlogin   : ")
        user = self.line()
        # the prompt in two writes, as a slow console sends it
        self.send("\r\nPasswor")
        time.sleep(0.05)
        self.send("d: ")
        if user != USER or self.line() != PASSWORD:
            return
        self.send("\r\n### Welcome To ADSL MODEM NV3 ###\r\n\r\nNV3>")
        while True:
            cmd = self.line()
            if cmd == "show info wan 22":
                ip = "%3d.%3d.%3d.%3d" % tuple(int(o) for o in WAN_IP.split("."))
                text = ("\r\n[WAN 22 information]\r\n"
                        "CONNECTION       ..... PPPoE\r\n"
                        "STATUS           ..... CONNECTED\r\n"
                        "IP ADDRESS       ..... " + ip + "\r\n"
                        "SUBNET MASK      ..... 255.255.255.255\r\n")
                self.send(text.ljust(330) + "\r\nNV3>")
            elif cmd in ("exit", ""):
                return
            else:
                self.send("\r\nunknown command\r\nNV3>")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True


if __name__ == "__main__":
    with Server((HOST, 23), Nv3Handler) as server:
        server.serve_forever()
