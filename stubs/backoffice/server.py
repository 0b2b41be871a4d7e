# Stand-in for the merchant back office (mms.pinduoduo.com): HTTPS on loopback with a certificate made at start;
# every answer is computed from data.json and the request. Usage: python3 server.py [port]
import html, http.server, json, os, ssl, subprocess, sys, tempfile, urllib.parse
sys.modules['server'] = sys.modules[__name__]
HERE = os.path.dirname(os.path.abspath(__file__))
DATA = json.load(open(os.path.join(HERE, 'data.json'), encoding='utf-8'))
ROUTES = {}

def route(path, api=False):
    def register(f):
        ROUTES[path] = (f, api)
        return f
    return register

def page(shop, title, body, script=''):
    return ('<!doctype html><html><head><meta charset="utf-8"><title>%s</title></head><body>'
            '<div class="user-name-name"><span class="user-name-text">%s</span></div>%s<script>%s</script></body></html>'
            % (title, html.escape(shop['name']), body, script))

def shop_of(req):
    sid = req.cookies.get('session')
    return next((s for s in DATA['shops'] if s['id'] == sid), None)

@route('/')
def home(req, shop):
    if shop.get('check'):
        return page(shop, '安全验证', '<div class="slider">请向右滑动完成验证</div>')
    f = shop['figures']
    return page(shop, '商家后台', '<h2>实时数据</h2><p>成交金额 <b>%s</b></p><p>成交订单数 <b>%d</b></p><a href="/mms-chat/search" target="_blank">聊天记录</a>' % (f['amount'], f['orders']))

@route('/login')
def login(req, shop):
    q = req.query
    user = next((s for s in DATA['shops'] if s['account'] == q.get('account') and s['password'] == q.get('password')), None)
    if user:
        return 302, {'Location': '/', 'Set-Cookie': 'session=%s; Path=/; Max-Age=2592000; Secure' % user['id']}, ''
    return ('<!doctype html><meta charset="utf-8"><title>登录</title><h2>账号登录</h2><form>'
            '<input name="account" placeholder="账号"><input name="password" type="password"><button>登录</button></form>'
            + ('<p class="error">账号或密码错误</p>' if 'account' in q else ''))

class Handler(http.server.BaseHTTPRequestHandler):
    def handle_one(self):
        url = urllib.parse.urlsplit(self.path)
        self.query = dict(urllib.parse.parse_qsl(url.query))
        self.cookies = dict(c.strip().split('=', 1) for c in self.headers.get('Cookie', '').split(';') if '=' in c)
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        self.body = json.loads(raw) if raw[:1] in (b'{', b'[') else dict(urllib.parse.parse_qsl(raw.decode()))
        f, api = ROUTES.get(url.path, (None, False))
        shop = shop_of(self)
        if f is None:
            result = 404, {}, 'not found'
        elif shop is None and f is not login:
            result = (401, {}, {'success': False, 'errorMsg': '请登录'}) if api else (302, {'Location': '/login'}, '')
        else:
            result = f(self, shop)
        status, headers, body = result if isinstance(result, tuple) else (200, {}, result)
        if not isinstance(body, str):
            body, headers = json.dumps(body, ensure_ascii=False), dict(headers, **{'Content-Type': 'application/json'})
        data = body.encode()
        self.send_response(status)
        headers.setdefault('Content-Type', 'text/html; charset=utf-8')
        for k, v in headers.items():
            self.send_header(k, v)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)
    do_GET = do_POST = handle_one

    def log_message(self, *args):
        pass

for module in ('orders', 'aftersales', 'chat', 'printing'):
    if os.path.exists(os.path.join(HERE, module + '.py')):
        __import__(module)

if __name__ == '__main__':
    folder = tempfile.mkdtemp()
    cert, key = os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem')
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=mms.pinduoduo.com',
                    '-keyout', key, '-out', cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('listening on %d' % server.server_address[1], flush=True)
    server.serve_forever()
