#!/usr/bin/env python3
"""Stand-ins for the sites that the posters talk to, none of which can be reached from here:
www.0834life.com (life0834.py), 2sf/img.0830e.com (lz0830e.py), www.suiningwang.com
(suiningwang.py), esf.CITY.qq.com (qq_esf.py) and the QQ sign-in (qq_login.py, a plain stand-in).

    python3 stubs/sites.py PORT USER:PASSWORD[:captcha] ...

Clients reach it as their HTTP proxy (http_proxy=http://127.0.0.1:PORT), so each request line holds
the absolute address, and the host picks the site. Every site knows the accounts given here; the
captcha mark makes the QQ sign-in ask that account for a typed code. PORT 0 takes a free port.
It prints the port it listens on, then each captcha code it issues. When its standard input is a
pipe, it exits as that pipe closes, so a test run that started it leaves none behind."""
import http.server
import os
import re
import stat
import sys
import threading

import life0834
import lz0830e
import qq_esf
import qq_login
import suiningwang
import web

SITES = [life0834, lz0830e, suiningwang, qq_esf, qq_login]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def serve(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        host = self.path.split('/')[2] if self.path.startswith('http://') else self.headers.get('Host', '')
        site = next((s for s in SITES if re.fullmatch(s.HOSTS, host.split(':')[0])), None)
        url = self.path if self.path.startswith('http://') else 'http://' + host + self.path
        reply = site and site.handle(web.Request(self.command, url, self.headers, body, getattr(site, 'ENCODING', 'utf-8')))
        status, headers, data = reply or web.answer('not found', status=404, ctype='text/plain')
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = serve

    def log_message(self, format, *args):
        pass


def main(port, *accounts):
    for account in accounts:
        user, password, *flags = account.split(':')
        web.ACCOUNTS[user] = (password, set(flags))
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(port)), Handler)
    print('listening on %d' % server.server_port, flush=True)
    if stat.S_ISFIFO(os.fstat(0).st_mode):
        threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
    server.serve_forever()


if __name__ == '__main__':
    main(*sys.argv[1:])
