# Stand-in for the back office's print tool: manual orders linked to original orders, and shipped orders' packages.
import time
from server import route, page, DATA
from orders import orders, packages

LAST = {}
REFUSED = 403, {}, {'success': False, 'errorMsg': '无打单权限'}
FIELDS = [('orderSn', '原订单号'), ('shopName', '店铺'), ('receiver', '收件人'), ('phone', '手机'), ('address', '地址'), ('spec', '规格'), ('remark', '备注')]
COMMON = r'''const $ = s => document.querySelector(s), esc = s => String(s).replace(/[&<>"]/g, c => '&#' + c.charCodeAt(0) + ';');
const post = (u, b) => fetch(u, {method: 'POST', headers: {'Content-Type': 'application/json'}, body: JSON.stringify(b)}).then(r => r.json().catch(() => ({errorMsg: '请求失败 ' + r.status})));
'''

def order(shop, sn):
    return next((o for o in orders(shop) if o['sn'] == sn), None)

def manual(shop):
    return [m for m in DATA.setdefault('manualOrders', []) if m['owner'] == shop['id']]

@route('/honolulu/order/ordersn', api=True)
def ordersn(req, shop):
    if shop.get('print') is False:
        return REFUSED
    now, last = time.time(), LAST.get(shop['id'], 0)
    LAST[shop['id']] = now
    if now - last < 2:
        return {'success': False, 'errorMsg': '查询过于频繁，请稍后再试'}
    o = order(shop, str(req.body.get('orderSn', '')).strip())
    if o is None:
        return {'success': False, 'errorMsg': '订单不存在'}
    r = o.get('receiver', {})
    return {'success': True, 'result': {'orderSn': o['sn'], 'goods': '；'.join(l['goods'] for l in o['lines']),
            'spec': '；'.join(l['spec'] for l in o['lines']), 'receiver': r.get('name', ''), 'phone': r.get('phone', ''), 'address': r.get('address', '')}}

@route('/honolulu/handorder/list', api=True)
def handorder_list(req, shop):
    return {'success': True, 'result': manual(shop)}

@route('/honolulu/handorder', api=True)
def handorder(req, shop):
    b = {k: str(req.body.get(k, '')).strip() for k, _ in FIELDS}
    missing = [label for k, label in FIELDS[:-1] if not b[k]]
    same = [m['id'] for m in manual(shop) if m['orderSn'] == b['orderSn']]
    fail = lambda code, msg: {'success': False, 'errorCode': code, 'errorMsg': msg}
    if missing:
        return fail('40001', '请填写' + '、'.join(missing))
    if b['shopName'] not in [s['name'] for s in DATA['shops']]:
        return fail('40002', '店铺不存在：' + b['shopName'])
    if order(shop, b['orderSn']) is None:
        return fail('40003', '原订单不存在')
    if same:
        return fail('40004', '该订单已有手工单 ' + same[0])
    m = dict(b, id='HO%d' % (100001 + len(DATA['manualOrders'])), owner=shop['id'])
    DATA['manualOrders'].append(m)
    return {'success': True, 'errorCode': '', 'errorMsg': '', 'result': {'id': m['id']}}

MANUAL_SCRIPT = COMMON + r'''const F = n => $(`#create [name=${n}]`), KEYS = %s;
async function list() {
  const r = await (await fetch('/honolulu/handorder/list')).json();
  $('#manual tbody').innerHTML = r.result.map(m => '<tr>' + ['id', ...KEYS].map(k => `<td>${esc(m[k])}</td>`).join('') + '</tr>').join('');
  $('#manual').dataset.loaded = 1; filter();
}
function filter() { const q = $('#filter').value.trim(); for (const tr of $('#manual tbody').rows) tr.hidden = !!q && !tr.textContent.includes(q); }
$('#filter').oninput = filter;
$('#link').onclick = async () => {
  const res = $('#link-result'); res.dataset.state = 'loading'; res.textContent = '查询中…';
  const j = await post('/honolulu/order/ordersn', {orderSn: $('#link-order').value.trim()}), o = j.result;
  if (!j.success) { res.dataset.state = 'error'; res.textContent = j.errorMsg; return; }
  res.innerHTML = `已关联 ${esc(o.orderSn)} 商品：${esc(o.goods)} 关联规格：<span class="linked-spec">${esc(o.spec)}</span>`; res.dataset.state = 'ok';
  for (const k of ['orderSn', 'receiver', 'phone', 'address']) F(k).value = o[k];
};
$('#create').onsubmit = async e => {
  e.preventDefault(); const out = $('#create-result'); out.textContent = '提交中…';
  const j = await post('/honolulu/handorder', Object.fromEntries(new FormData(e.target)));
  out.textContent = j.success ? '已创建手工单 ' + j.result.id : j.errorMsg;
  if (j.success) { e.target.reset(); list(); }
};
list();''' % [k for k, _ in FIELDS]

@route('/print/manual-order')
def manual_page(req, shop):
    return page(shop, '手工单', '<h2>手工单</h2><div>原订单号 <input id="link-order"><button id="link">关联</button><div id="link-result"></div></div>'
                '<form id="create">%s<button type="submit">创建手工单</button><div id="create-result"></div></form>'
                '<input id="filter" placeholder="筛选手工单"><table id="manual"><thead><tr><th>手工单号</th>%s</tr></thead><tbody></tbody></table>'
                % (''.join('<label>%s <input name="%s"%s></label>' % (l, k, ' readonly' if k == 'orderSn' else '') for k, l in FIELDS),
                   ''.join('<th>%s</th>' % l for _, l in FIELDS)), MANUAL_SCRIPT)

@route('/honolulu/order/delivered', api=True)
def delivered(req, shop):
    if shop.get('print') is False:
        return REFUSED
    q = req.query.get('keyword', '').strip()
    return {'success': True, 'result': [dict(orderSn=o['sn'], count=len(packages(o)), **packages(o)[0]) for o in orders(shop)
                                         if o['status'] in ('已发货', '已签收') and q in o['sn']]}

@route('/honolulu/order/packages', api=True)
def order_packages(req, shop):
    if shop.get('print') is False:
        return REFUSED
    o = order(shop, req.query.get('orderSn', ''))
    return {'success': True, 'result': packages(o)} if o else {'success': False, 'errorMsg': '订单不存在'}

DELIVERED_SCRIPT = COMMON + r'''let seq = 0;
async function load() {
  const t = $('#delivered'), q = $('#keyword').value.trim(), my = ++seq; t.dataset.state = 'loading';
  const r = await (await fetch('/honolulu/order/delivered?keyword=' + encodeURIComponent(q))).json();
  if (my != seq) return;
  $('#list-status').textContent = r.success ? `共 ${r.result.length} 条` : r.errorMsg;
  t.tBodies[0].innerHTML = (r.result || []).map(o => `<tr><td>${esc(o.orderSn)}</td><td>${esc(o.carrier)}</td><td>${esc(o.tracking)}</td>
    <td>${o.count > 1 ? `<button class="multi" data-sn="${esc(o.orderSn)}">多包裹</button>` : '单包裹'}</td></tr>`).join('');
  t.dataset.q = q; t.dataset.state = r.success ? 'done' : 'error';
}
$('#search').onclick = load;
$('#delivered').onclick = async e => {
  const sn = e.target.dataset.sn, p = $('#packages-panel'); if (!sn) return;
  Object.assign(p.dataset, {order: sn, state: 'loading'}); p.hidden = false; $('.panel-order').textContent = sn; $('.panel-list').innerHTML = '';
  const j = await (await fetch('/honolulu/order/packages?orderSn=' + encodeURIComponent(sn))).json().catch(() => ({errorMsg: '加载失败'}));
  $('.panel-status').textContent = j.success ? `共 ${j.result.length} 个包裹` : j.errorMsg;
  $('.panel-list').innerHTML = (j.result || []).map((x, i) => `<li class="package">包裹${i + 1} <span class="carrier">${esc(x.carrier)}</span> 运单号：<span class="tracking">${esc(x.tracking)}</span></li>`).join('');
  p.dataset.state = j.success ? 'done' : 'error';
};
$('#panel-close').onclick = () => $('#packages-panel').hidden = true;
load();'''

@route('/print/order/delivered')
def delivered_page(req, shop):
    return page(shop, '已发货订单', '<h2>已发货订单</h2><input id="keyword" placeholder="订单号"><button id="search">查询</button><span id="list-status"></span>'
                '<table id="delivered"><thead><tr><th>订单号</th><th>快递公司</th><th>运单号</th><th>包裹</th></tr></thead><tbody></tbody></table>'
                '<div id="packages-panel" hidden><h3>多包裹 <span class="panel-order"></span></h3><div class="panel-status"></div>'
                '<ul class="panel-list"></ul><button id="panel-close">关闭</button></div>', DELIVERED_SCRIPT)
