"""Stand-in for the QQ house site esf.CITY.qq.com of CqQQPost: the login page with the sign-in
iframe, /my/ (a valid QQ skey gives a PHPSESSID), the /my/ sale and rent forms (the /store/ pages
answer a plain member without them), community search, zone list and community create, photo
upload, the listing post, the member's lists and a page for each stored listing."""
import json
import re
import urllib.parse

import qq_login
from web import Sessions, answer, form_page, listing_page, select

HOSTS = r'esf\.\w+\.qq\.com'
SESSIONS = Sessions('PHPSESSID')
ZONES = [('1', '渝中区 解放碑'), ('2', '江北区 观音桥'), ('3', '渝北区 新牌坊')]
COMMUNITIES = [{'id': '1', 'FName': '龙湖花园', 'zone': '3', 'address': '新牌坊一路'}]
LISTINGS = []
PHOTOS = []
PENDING = {}  # user -> photo ids uploaded for the listing in hand


def data(obj):
    return answer(json.dumps(obj, ensure_ascii=False, separators=(',', ':')), ctype='application/json')


def radios(name, texts):
    return ''.join('<input type="radio" name="%s" value="%d">%s' % (name, i, t) for i, t in enumerate(texts))


def listing_form(sale):
    rows = [('标题', '<input name="title">'), ('售价' if sale else '租金', '<input name="price">'),
            ('户型', select('room', '12345') + '室' + select('hall', '0123') + '厅' + select('kitchen', '012') + '厨'
             + select('toilet', '0123') + '卫'),
            ('楼层', '第<input name="floor">层 共<input name="total_floor">层'), ('建筑面积', '<input name="area">'),
            ('朝向', radios('toward', ['东', '南', '西', '北', '南北', '东西'])),
            ('装修程度', radios('decoration', ['毛坯', '简装', '中装', '精装', '豪装']))]
    if not sale:
        rows += [('租赁方式', radios('rent_type', ['整租', '合租'])),
                 ('支付方式', select('pay', ['押一付一', '押一付三', '押二付一', '押二付三'])),
                 ('配套设施', ''.join('<input type="checkbox" name="facility[]" value="%d">%s' % (i, t)
                                  for i, t in enumerate(['空调', '热水器', '洗衣机', '冰箱', '宽带'])))]
    rows += [('房源描述', '<textarea name="description"></textarea>')]
    return form_page('/my/c=house&m=save&type=' + ('sale' if sale else 'rent'), rows,
                     [('community_name', ''), ('community_id', ''), ('avatar', '0')])


def handle(req):
    prefix, _, last = req.path.rpartition('/')
    params = dict(urllib.parse.parse_qsl(last), **req.args)
    c, m = params.get('c'), params.get('m')
    user = SESSIONS.user(req)
    if c == 'login':
        return answer('<html><body><iframe src="http://ui.ptlogin2.qq.com/cgi-bin/login?appid=5000701&daid=108&style=11'
                      '&s_url=http://%s/my/"></iframe></body></html>' % req.host)
    if req.path == '/my/' and req.cookies.get('skey') in qq_login.SKEYS:
        return answer('<html><body>我的房源</body></html>', cookies=[SESSIONS.start(qq_login.SKEYS[req.cookies['skey']])])
    if c == 'house' and m == 'detail' and params.get('id', '').isdigit() and 0 < int(params['id']) <= len(LISTINGS):
        h = LISTINGS[int(params['id']) - 1]
        return listing_page(h['title'], h['fields'], ['/photo/%d.jpg' % p for p in h['photos']])
    photo = re.fullmatch(r'/photo/(\d+)\.jpg', req.path)
    if photo and int(photo[1]) <= len(PHOTOS):
        return answer(PHOTOS[int(photo[1]) - 1], ctype='image/jpeg')
    if req.path == '/my/index.php' and req.form.get('act') == 'add' and 'Filedata' in req.files:
        owner = SESSIONS.users.get(req.form.get('PHPSESSID'))
        if not owner:
            return data({'code': 1, 'message': '请先登录'})
        PHOTOS.append(req.files['Filedata'])
        PENDING.setdefault(owner, []).append(len(PHOTOS))
        return data({'code': 0, 'avatar': len(PHOTOS), 'url': '/photo/%d.jpg' % len(PHOTOS)})
    if prefix == '/store' or not user:
        return answer('<html><body>请先登录经纪人帐号</body></html>')
    if prefix == '/my' and c == 'house' and m in ('sale_more', 'rent_more'):
        return listing_form(m == 'sale_more')
    if c == 'service' and m == 'community_search':
        return data({'data': [{'id': x['id'], 'FName': x['FName']} for x in COMMUNITIES if req.form.get('q') and req.form['q'] in x['FName']]})
    if c == 'service' and m == 'zone_list':
        return answer(''.join('<a k="%s" v="%s">%s</a>' % (k, v, v) for k, v in ZONES))
    if c == 'service' and m == 'community_create':
        if not req.form.get('name') or req.form.get('city_zone_id') not in dict(ZONES):
            return data({'tip': {'code': 0, 'message': '请填写小区名称和区域'}})
        COMMUNITIES.append({'id': str(len(COMMUNITIES) + 1), 'FName': req.form['name'], 'zone': req.form['city_zone_id'],
                            'address': req.form.get('address', '')})
        return data({'tip': {'code': 1, 'message': '创建成功'}, 'data': {'community_id': COMMUNITIES[-1]['id']}})
    if c == 'house' and m == 'save':
        if not req.form.get('title') or not req.form.get('price') or not req.form.get('community_id'):
            return data({'tip': {'code': 1, 'message': '请填写标题、价格和小区'}})
        LISTINGS.append({'user': user, 'type': params.get('type'), 'title': req.form['title'], 'fields': req.form,
                         'photos': PENDING.pop(user, [])})
        return data({'tip': {'code': 0, 'message': '发布成功'}})
    if prefix == '/my' and c == 'house' and m in ('sale', 'rent'):
        return answer(''.join('<a href="/c=house&m=detail&id=%d">%s</a><br>' % (i + 1, h['title'])
                              for i, h in reversed(list(enumerate(LISTINGS))) if h['user'] == user and h['type'] == m))
    return None
