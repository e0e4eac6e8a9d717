"""Plumbing shared by the stand-in sites (stubs/sites.py): the parsed request, answers, the
accounts given on the command line, member sessions and a plain page for a stored listing."""
import email.parser
import email.policy
import html
import secrets
import urllib.parse

ACCOUNTS = {}  # user name -> (password, set of flags such as "captcha")


def check_password(user, password):
    return user in ACCOUNTS and ACCOUNTS[user][0] == password


class Request:
    def __init__(self, method, url, headers, body, encoding):
        parts = urllib.parse.urlsplit(url)
        self.method, self.host, self.path, self.query = method, parts.hostname, parts.path, parts.query
        self.args = dict(urllib.parse.parse_qsl(parts.query, keep_blank_values=True, encoding=encoding))
        self.form, self.files = {}, {}
        ctype = headers.get('Content-Type', '')
        if ctype.startswith('multipart/'):
            msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b'Content-Type: ' + ctype.encode() + b'\r\n\r\n' + body)
            for part in msg.iter_parts():
                name = part.get_param('name', header='content-disposition')
                if part.get_filename() is not None:
                    self.files[name] = part.get_payload(decode=True)
                else:
                    self.form[name] = part.get_payload(decode=True).decode(encoding)
        elif body:
            self.form = dict(urllib.parse.parse_qsl(body.decode('latin-1'), keep_blank_values=True, encoding=encoding))
        self.cookies = {}
        for item in headers.get('Cookie', '').split(';'):
            name, _, value = item.strip().partition('=')
            self.cookies[name] = value


def answer(body, encoding='utf-8', status=200, cookies=(), ctype='text/html', headers=()):
    data = body if isinstance(body, bytes) else body.encode(encoding)
    head = [('Content-Type', ctype if ctype != 'text/html' else 'text/html; charset=' + encoding)]
    head += [('Set-Cookie', c) for c in cookies] + list(headers)
    return status, head, data


def redirect(location, cookies=()):
    return answer('', status=302, cookies=cookies, headers=[('Location', location)])


class Sessions:
    """Members logged in on one site, by the value of its session cookie."""

    def __init__(self, cookie):
        self.cookie, self.users = cookie, {}

    def start(self, user, attributes='Path=/'):
        token = secrets.token_hex(8)
        self.users[token] = user
        return '%s=%s; %s' % (self.cookie, token, attributes)

    def user(self, req):
        return self.users.get(req.cookies.get(self.cookie))


def listing_page(title, fields, images=(), html_field=None, encoding='utf-8'):
    """A stored listing: every posted field, html_field as html, then its photos."""
    rows = ''.join('<tr><th>%s</th><td>%s</td></tr>' % (html.escape(k), v if k == html_field else html.escape(v))
                   for k, v in fields.items())
    imgs = ''.join('<img src="%s">' % html.escape(src) for src in images)
    return answer('<html><head><title>%s</title></head><body><h1>%s</h1><table>%s</table>%s</body></html>'
                  % (html.escape(title), html.escape(title), rows, imgs), encoding)


def form_page(action, rows, hidden=(), encoding='utf-8', row='<tr><td>%s</td><td>%s</td></tr>', before=''):
    """A page whose form (after the forms in before) holds the hidden fields and one row a (label, controls)."""
    fields = ''.join('<input type="hidden" name="%s" value="%s">' % (n, html.escape(v)) for n, v in hidden)
    body = ''.join(row % r for r in rows)
    return answer('<html><body>%s<form method="post" action="%s">%s<table>%s</table>'
                  '<input type="submit" value="提交"></form></body></html>' % (before, html.escape(action), fields, body),
                  encoding)


def options(values, texts=None):
    return ''.join('<option value="%s">%s</option>' % (v, t) for v, t in zip(values, texts or values))


def select(name, values, texts=None):
    return '<select name="%s">%s</select>' % (name, options(values, texts))
