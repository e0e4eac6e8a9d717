"""A plain stand-in for the QQ sign-in service, not the service itself: the pages of
ui./xui./check.ptlogin2.qq.com, ptlogin2.qq.com and captcha.qq.com that CqQQPost reads. /check
gives a verify code, or none for an account marked "captcha", which must type the code that
/getimage issues (printed on this console); for an account it does not know, it gives no uin.
/login checks the hash of password, uin and code that CqQQPost makes and sets the QQ cookies on
qq.com."""
import hashlib
import random
import secrets
import string
import struct

from web import ACCOUNTS, answer

HOSTS = r'((ui|xui|check)\.)?ptlogin2\.qq\.com|captcha\.qq\.com|cq\.qq\.com'
CODES = {}  # uin -> (verify code, verify session), issued and not used yet
SKEYS = {}  # skey cookie -> uin of the member logged in


def uin_bytes(user):
    return int(user).to_bytes(8, 'big') if user.isdigit() else bytes(8)


def password_hash(password, uin, code):
    first = hashlib.md5(hashlib.md5(password.encode('latin-1')).digest() + uin).hexdigest().upper()
    return hashlib.md5((first + code.upper()).encode()).hexdigest().upper()


def blank_bmp(width=60, height=24):
    pixels = b'\xff' * (width * 3 * height)
    return (struct.pack('<2sIHHI', b'BM', 54 + len(pixels), 0, 0, 54)
            + struct.pack('<IiiHHIIiiII', 40, width, height, 1, 24, 0, len(pixels), 2835, 2835, 0, 0) + pixels)


def callback(code, url, text, cookies=()):
    return answer("ptuiCB('%s','0','%s','0','%s', '');" % (code, url, text), cookies=cookies, ctype='text/plain')


def handle(req):
    user = req.args.get('uin') or req.args.get('u') or ''
    if req.host == 'ui.ptlogin2.qq.com' and req.path == '/cgi-bin/login':
        sig = secrets.token_hex(8)
        return answer('<html><script>var pt={ptui_version:"10233",lang:"2052",style:"11",login_sig:"%s",clientip:"",'
                      'serverip:""};</script></html>' % sig, cookies=['pt_login_sig=%s; Domain=ptlogin2.qq.com; Path=/' % sig])
    if req.host == 'check.ptlogin2.qq.com' and req.path == '/check':
        uin = ''.join('\\x%02x' % b for b in uin_bytes(user))
        if user not in ACCOUNTS:
            return answer("ptui_checkVC('1','');", ctype='text/plain')
        if 'captcha' in ACCOUNTS[user][1]:
            return answer("ptui_checkVC('1','','%s','');" % uin, ctype='text/plain')
        CODES[user] = ('!' + ''.join(random.choices(string.ascii_uppercase, k=3)), secrets.token_hex(8))
        return answer("ptui_checkVC('0','%s','%s','%s');" % (CODES[user][0], uin, CODES[user][1]), ctype='text/plain')
    if req.host == 'captcha.qq.com' and req.path == '/getimage':
        CODES[user] = (''.join(random.choices(string.ascii_lowercase, k=4)), '')
        print('captcha for %s: %s' % (user, CODES[user][0]), flush=True)
        return answer(blank_bmp(), ctype='image/bmp')
    if req.host == 'ptlogin2.qq.com' and req.path == '/login':
        code, session = CODES.pop(user, (None, None))
        if code is None or code.upper() != req.args.get('verifycode', '').upper() or session != req.args.get('pt_verifysession_v1'):
            return callback('4', '', '您输入的验证码不正确，请重新输入。')
        if user not in ACCOUNTS or req.args.get('p') != password_hash(ACCOUNTS[user][0], uin_bytes(user), code):
            return callback('3', '', '您输入的帐号或密码不正确，请重新输入。')
        skey = '@' + secrets.token_hex(5)
        SKEYS[skey] = user
        cookies = [('pt2gguin', 'o' + user.zfill(10)), ('skey', skey), ('p_skey', secrets.token_hex(8)), ('p_uin', 'o' + user.zfill(10))]
        return callback('0', req.args.get('u1', ''), '登录成功！', ['%s=%s; Domain=qq.com; Path=/' % c for c in cookies])
    # pt4_auth, qlogin, getface, ptqrshow and daid.js, which CqQQPost loads and does not read
    return answer('', ctype='text/plain')
