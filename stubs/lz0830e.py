"""Stand-in for 2sf.0830e.com, the second-hand house site of Lz0830ePost, and its photo host
img.0830e.com: login, the sale and rent forms, the community lookup and the community form, photo
upload, the listing posts, the member's lists and a page for each stored listing."""
import re

from web import Sessions, answer, check_password, form_page, listing_page, redirect, select

HOSTS = r'(2sf|img)\.0830e\.com'
SESSIONS = Sessions('lzuser')
DISTRICTS = ['江阳区', '龙马潭区', '纳溪区']
COMMUNITIES = []  # dicts of the community form's fields
LISTINGS = []
PHOTOS = []
DL = '<dl><dt>%s</dt><dd>%s</dd></dl>'


def alert(text):
    return answer("<script>alert('%s');</script>" % text)


def listing_form(sale):
    rows = [('小区名称：', '<input name="xqname">'),
            ('小区地址：', select('xqid', ['0'] + [str(i + 1) for i in range(len(DISTRICTS))], ['请选择'] + DISTRICTS)
             + '<input name="address">'),
            ('小区标点：', '<input name="map">'), ('公交线路：', '<input name="bus1"><input name="bus2">'),
            ('建成日期：', '<input name="year">'), ('物管费：', '<input name="wgf">'), ('房源标题：', '<input name="title">'),
            ('房型：', select('shi', '123456') + '室' + select('ting', '01234') + '厅' + select('wei', '01234') + '卫'
             + select('yangtai', '01234') + '阳台<input name="mianji">㎡'),
            ('房屋类型：', select('fwlx', ['住宅', '别墅', '商铺', '写字楼']) + select('jzlx', ['多层', '小高层', '高层'])
             + select('zx', ['毛坯', '简装', '中装', '精装', '豪装']) + select('cx', ['东', '南', '西', '北', '南北', '东西'])),
            ('所在楼层：', '共<input name="zlc">层 第<input name="szlc">层'),
            ('产权：', select('cq', ['商品房', '经济适用房', '房改房']) + select('cqnx', ['双证五年内', '双证五年外']))]
    if sale:
        pays = ['一次付款', '银行按揭']
        rows += [('售价：', '<input name="price">万元 单价<input name="unitprice">元/㎡')]
    else:
        pays = ['月付', '季度付', '半年付', '年付']
        rows += [('租金：', '<input name="price">元/月'), ('广告：', '<input name="adtitle">'), ('配套设施：', '<input name="peitao">')]
    rows += [('付款方式：', ''.join('<input type="checkbox" name="fkfs" value="%d">%s' % (i, p) for i, p in enumerate(pays))),
             ('房源描述：', '<textarea name="content"></textarea>')]
    search = '<form action="/search.aspx"><input name="kw"></form>'
    return form_page('addshouse.aspx' if sale else 'addzhouse.aspx', rows,
                     [('imglist', ''), ('phone', ''), ('name', '')], row=DL, before=search)


def handle(req):
    user = SESSIONS.user(req)
    if req.host == 'img.0830e.com':
        if req.path == '/upload.ashx' and 'Filedata' in req.files:
            PHOTOS.append(req.files['Filedata'])
            return answer('http://img.0830e.com/upload/%d_D.jpg|%d' % (len(PHOTOS), len(PHOTOS)), ctype='text/plain')
        m = re.fullmatch(r'/upload/(\d+)(_D)?\.jpg', req.path)
        if m and int(m[1]) <= len(PHOTOS):
            return answer(PHOTOS[int(m[1]) - 1], ctype='image/jpeg')
        return None
    if req.path == '/comlog.aspx':
        if req.method == 'POST':
            if check_password(req.form.get('username'), req.form.get('userpwd')):
                return redirect('/my/main.aspx', [SESSIONS.start(req.form['username'])])
            return alert('用户名或密码错误')
        return form_page('comlog.aspx', [('用户名', '<input name="username">'), ('密码', '<input type="password" name="userpwd">')])
    m = re.fullmatch(r'/house/(\d+)\.html', req.path)
    if m and int(m[1]) <= len(LISTINGS):
        h = LISTINGS[int(m[1]) - 1]
        return listing_page(h['title'], h, [i.split('|')[0] for i in h['imglist'].split(',') if i])
    if not user:
        if req.path.startswith('/include/broker'):
            return answer('<script>parent.Pubfailed("请先登录");</script>')
        return redirect('/comlog.aspx')
    if req.path == '/my/main.aspx':
        return answer('<html><body><a href="/my/addshouse.aspx">发布出售房源</a> <a href="/my/addzhouse.aspx">发布出租房源</a></body></html>')
    if req.path in ('/my/addshouse.aspx', '/my/addzhouse.aspx'):
        return listing_form(req.path == '/my/addshouse.aspx')
    if req.path == '/include/xqdatadp.ashx':
        for c in reversed(COMMUNITIES):  # the newest of the same name
            if c['FloName'] == req.args.get('key'):
                return answer("{name:'%s',address:'%s',xiaoquid:'%s',map:'%s',gongjiaoa:'',gongjiaob:'',year:'%s',"
                              "wuguanfeia:'%s',wiguanfeib:''}" % (c['FloName'], c['FAddr'], c['id'], c['PointImg'],
                                                                   c['OpenTime'], c['ManageMoney']), ctype='text/plain')
        return answer('', ctype='text/plain')
    if req.path == '/my/distadd.aspx':
        if req.method == 'POST':
            if not req.form.get('FloName'):
                return alert('小区名称为空')
            COMMUNITIES.append(dict(req.form, id=str(len(COMMUNITIES) + 1)))
            return alert('添加成功')
        return form_page('distadd.aspx', [('小区名称', '<input name="FloName">'), ('所在区域', select('District', DISTRICTS)),
                                          ('标点', '<input name="PointImg">'), ('地址', '<input name="FAddr">'),
                                          ('物管费', '<input name="ManageMoney">'), ('建成时间', '<input name="OpenTime">')])
    if req.path in ('/include/brokerAddSh.aspx', '/include/brokerAddZh.aspx'):
        if not req.form.get('title') or not req.form.get('price'):
            return answer('<script>parent.Pubfailed("请填写房源标题和价格");</script>')
        sale = req.path == '/include/brokerAddSh.aspx'
        LISTINGS.append(dict(req.form, id=str(len(LISTINGS) + 1), user=user, htype='1' if sale else '0'))
        return answer('<script>parent.Pubsuccess("/my/houseok.aspx?id=%d");</script>发布成功' % len(LISTINGS))
    if req.path == '/my/houselist.aspx':
        links = ''.join('<a href="http://2sf.0830e.com/house/%s.html">%s</a><br>' % (h['id'], h['title'])
                        for h in reversed(LISTINGS) if h['user'] == user and h['htype'] == req.args.get('htype'))
        return answer('<html><body>' + links + '</body></html>')
    return None
