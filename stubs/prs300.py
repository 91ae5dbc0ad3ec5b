#!/usr/bin/env python3
"""Device stand-in for the PRS300 router's web page (IPGetBrowse), Python's http.server only.

A request whose Host is not the router's address gets 400; "/" gives a short page;
"/index.cgi/info_main" with the right Basic credentials gives the EUC-JP status page holding
the WAN IP; wrong credentials get 401. Each answer closes the connection. Port 80 is fixed in
MHttp's code.
usage: prs300.py USER PASSWORD WAN_IP [HOST]
"""
import base64
import http.server
import select
import sys

USER, PASSWORD, WAN_IP = sys.argv[1], sys.argv[2], sys.argv[3]
HOST = sys.argv[4] if len(sys.argv) > 4 else "127.0.0.1"


class Prs300Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Type", "text/html; charset=EUC-JP")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        # what the client sent after its blank line is read, so the close is a clean one
        while select.select([self.connection], [], [], 0.2)[0] and self.connection.recv(4096):
            pass

    def do_GET(self):
        if self.headers.get("Host") != HOST:
            self.answer(400, b"<html><body>400</body></html>")
            return
        if self.path == "/":
            self.answer(200, "<html><body>PRS300 (stand-in)</body></html>".encode("euc_jp"))
            return
        expected = "Basic " + base64.b64encode(("%s:%s" % (USER, PASSWORD)).encode()).decode()
        if self.path != "/index.cgi/info_main":
            self.answer(404, b"<html><body>404</body></html>")
        elif self.headers.get("Authorization") != expected:
            self.answer(401, b"<html><body>401</body></html>")
        else:
            page = ("<html><body><table><tr><td>WAN側IPアドレスを表示します</td><td>" + WAN_IP
                    + "</td></tr>\r\n" + "<tr><td>接続状態</td><td>接続中</td></tr>\r\n" * 8
                    + "</table></body></html>\r\n")
            self.answer(200, page.encode("euc_jp"))


if __name__ == "__main__":
    http.server.ThreadingHTTPServer((HOST, 80), Prs300Handler).serve_forever()
