"""Stand-in for www.0834life.com, the classified site of Life0834Post: member login, the add forms
of each listing class, photo upload for the description editor, the listing post, the member's
list and a page for each stored listing."""
import re
import secrets

from web import Sessions, answer, check_password, form_page, listing_page, select

HOSTS = r'www\.0834life\.com'
SESSIONS = Sessions('ecmsmlusername')
CLASSES = {'2', '3', '4', '5', '6', '7', '8', '21', '23'}
LISTINGS = []  # dicts of the posted fields, with 'id' and 'user'
PHOTOS = []


def message(text):
    return answer('<html><body><div class="message">%s</div></body></html>' % text)


def handle(req):
    user = SESSIONS.user(req)
    if req.path == '/e/member/login/':
        return form_page('../doaction.php', [('用户名', '<input name="username">'),
                                             ('密码', '<input type="password" name="password">')],
                         [('enews', 'login')])
    if req.path == '/e/member/doaction.php':
        if check_password(req.form.get('username'), req.form.get('password')):
            return answer('<html><body>登录成功</body></html>', cookies=[SESSIONS.start(req.form['username'])])
        return message('您的用户名或密码有误')
    if req.path == '/e/DoInfo/AddInfo.php' and req.args.get('classid') in CLASSES:
        if not user:
            return message('您还未登录')
        rows = [('信息标题', '<input name="title">'),
                ('所在地区', select('diqu', ['', '西昌市', '德昌县', '会理市'], ['请选择', '西昌市', '德昌县', '会理市'])),
                ('身份', '<input type="radio" name="senfeng" value="个人" checked>个人<input type="radio" name="senfeng" value="经纪人">经纪人'),
                ('户型-室', '<input name="shi">'), ('户型-厅', '<input name="ting">'), ('户型-卫', '<input name="wei">'),
                ('面积', '<input name="mianji">'), ('楼层', '<input name="louceng">'), ('朝向', '<input name="chaoxiang">'),
                ('装修情况', select('zhuangxiu', ['毛坯', '简装', '精装', '豪装'])),
                ('金额', '<input name="jiage">'), ('详情描述', '<input type="hidden" name="smalltext">'),
                ('联系人', '<input name="lxr">'), ('联系电话', '<input name="mycontact">'), ('详细地址', '<input name="dizhi">')]
        return form_page('ecms.php', rows, [('enews', 'MAddInfo'), ('mid', '21'), ('classid', req.args['classid']),
                                            ('filepass', secrets.token_hex(5))])
    if req.path == '/e/DoInfo/ecms.php':
        if not user:
            return message('您还未登录')
        if req.form.get('enews') == 'MEditorTranFile' and 'file' in req.files:
            PHOTOS.append(req.files['file'])
            n = len(PHOTOS)
            return answer("<script>window.parent.OnUploadCompleted(0,'/d/file/p/%d.jpg','%d.jpg',0);</script>" % (n, n))
        if req.form.get('enews') == 'MAddInfo':
            if not req.form.get('title'):
                return message('标题不能为空')
            LISTINGS.append(dict(req.form, id=str(len(LISTINGS) + 1), user=user))
            return message('增加信息成功')
    if req.path == '/e/DoInfo/ListInfo.php' and user:
        links = ''.join('<a href="/fangchan/%s/%s.html">%s</a><br>' % (h['classid'], h['id'], h['title'])
                        for h in reversed(LISTINGS) if h['user'] == user)
        return answer('<html><body>' + links + '</body></html>')
    m = re.fullmatch(r'/fangchan/\d+/(\d+)\.html', req.path)
    if m and int(m[1]) <= len(LISTINGS):
        h = LISTINGS[int(m[1]) - 1]
        return listing_page(h['title'], h, html_field='smalltext')
    m = re.fullmatch(r'/d/file/p/(\d+)\.jpg', req.path)
    if m and int(m[1]) <= len(PHOTOS):
        return answer(PHOTOS[int(m[1]) - 1], ctype='image/jpeg')
    return None
