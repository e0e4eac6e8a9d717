"""Stand-in for www.suiningwang.com, the gb2312 forum of SuiningwangPost: the portal's login form
(it takes the md5 of the password), the daily sign-in, the new-thread page of board 138 and its
post, and a page for each thread. A thread whose subject or message holds a link ("http://") is
held for review; any other is published at once."""
import datetime
import hashlib
import html
import re

from web import ACCOUNTS, Sessions, answer, form_page, redirect, select

HOSTS = r'www\.suiningwang\.com'
ENCODING = 'gbk'  # the site declares gb2312; gbk is the superset that browsers use for it
SESSIONS = Sessions('suining_auth')
SIGNED = {}  # user -> the last day signed in
THREADS = []


def page(body, cookies=()):
    return answer('<html><head><meta charset="gb2312"></head><body>%s</body></html>' % body, ENCODING, cookies=cookies)


def welcome(name, cookies=()):
    return page('欢迎您回来，%s <a href="member.php?mod=logging&action=logout">退出</a>' % name, cookies)


def error(text):
    return page('<div class="alert_error">%s</div>' % text)


def handle(req):
    user = SESSIONS.user(req)
    if req.path == '/portal.php':
        if user:
            return welcome(user)
        return form_page('member.php?mod=logging&action=login&loginsubmit=yes',
                         [('用户名', '<input name="username">'), ('密码', '<input type="password" name="password">')],
                         encoding=ENCODING)
    if req.path == '/member.php' and req.args.get('action') == 'login':
        name = req.form.get('username')
        if name in ACCOUNTS and hashlib.md5(ACCOUNTS[name][0].encode()).hexdigest() == req.form.get('password'):
            return welcome(name, [SESSIONS.start(name)])
        return error('登录失败，您还可以尝试 4 次')
    m = re.fullmatch(r'/thread-(\d+)-1-1\.html', req.path)
    if m and int(m[1]) <= len(THREADS):
        t = THREADS[int(m[1]) - 1]
        admin = ' <a href="forum.php?mod=topicadmin&action=delete&tid=%s">彻底删除</a>' % m[1] if t['user'] == user else ''
        return page('<h1>%s</h1>%s<p>分类 %s</p><pre>%s</pre>%s' % (html.escape(t['subject']), '（审核中）' if t['held'] else '',
                                                               t['typeid'], html.escape(t['message']), admin))
    if not user:
        return error('您需要先登录才能继续本操作')
    if req.path == '/plugin.php' and req.args.get('id') == 'dsu_paulsign:sign':
        if req.args.get('operation') == 'qiandao':
            if SIGNED.get(user) == datetime.date.today():
                return page('您今日已经签到过了')
            SIGNED[user] = datetime.date.today()
            return page('签到成功')
        moods = ''.join('<input type="radio" name="qdxq" value="%s">' % m for m in ('kx', 'ng', 'ym'))
        return form_page('plugin.php?id=dsu_paulsign:sign&operation=qiandao', [('心情', moods), ('想说', '<input name="todaysay">')],
                         [('formhash', 'f1')], ENCODING)
    if req.path == '/forum.php' and req.args.get('action') == 'newthread' and req.args.get('fid') == '138':
        if req.method == 'GET':
            before = '<form action="search.php"><input name="srchtxt"></form><form action="member.php?mod=logging&action=logout"></form>'
            return form_page('forum.php?mod=post&action=newthread&fid=138&extra=&topicsubmit=yes',
                             [('分类', select('typeid', ['0', '39', '38', '581'], ['选择', '出售', '整租', '合租'])),
                              ('标题', '<input name="subject">'), ('内容', '<textarea name="message"></textarea>')],
                             [('formhash', 'f1')], ENCODING, before=before)
        if not req.form.get('subject') or not req.form.get('message'):
            return error('抱歉，您尚未输入标题或内容')
        held = 'http://' in req.form['subject'] + req.form['message']
        THREADS.append(dict(req.form, user=user, held=held))
        if held:
            return page('新主题需要审核，您的帖子通过审核后才能显示 <a href="thread-%d-1-1.html">如果您的浏览器没有自动跳转，请点击此链接</a>'
                        % len(THREADS))
        return redirect('/thread-%d-1-1.html' % len(THREADS))
    return None
