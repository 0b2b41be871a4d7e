# Stand-in for the back office's order list, order search API and order detail pages.
import html
from server import route, page, DATA

def orders(shop):
    return [o for o in DATA['orders'] if o['shop'] == shop['id']]

def packages(o):
    return o.get('packages') or ([{'tracking': o['tracking'], 'carrier': ''}] if o.get('tracking') else [])

@route('/mangkhut/mms/recentOrderList', api=True)
def recent(req, shop):
    q, n, size = str(req.body.get('keyword', '')).strip().lower(), int(req.body.get('pageNumber', 1)), int(req.body.get('pageSize', 3))
    found = [o for o in orders(shop) if not q or q == o['sn'] or q in [p['tracking'].lower() for p in packages(o)]]
    return {'success': True, 'result': {'totalItemNum': len(found), 'pageItems': [
        {'order_sn': o['sn'], 'tracking_number': o.get('tracking', ''), 'out_sku_sn': o.get('out_sku_sn', ''), 'order_status_str': o['status'],
         'remark': o.get('note', ''), 'remark_flag': o.get('flag', ''), 'remark_tag': o.get('tag', ''), 'sku_list': o['lines']}
        for o in found[(n - 1) * size:n * size]]}}

LIST_SCRIPT = r'''
let q = '', n = 1, total = 0, seq = 0;
const $ = s => document.querySelector(s), esc = s => String(s).replace(/[&<>"]/g, c => '&#' + c.charCodeAt(0) + ';');
async function load(page) {
  const my = ++seq; n = page; $('#list').innerHTML = '<tr><td>加载中…</td></tr>'; $('#next').disabled = true;
  const r = await (await fetch('/mangkhut/mms/recentOrderList', {method: 'POST', headers: {'Content-Type': 'application/json'},
    body: JSON.stringify({keyword: q, pageNumber: page, pageSize: 3})})).json();
  if (my != seq) return;
  total = r.result.totalItemNum; $('#next').disabled = n * 3 >= total; $('#total').textContent = total;
  $('#list').innerHTML = r.result.pageItems.map(o => `<tbody class="order"><tr class="order-head"><td colspan="4">订单编号：<span class="order-sn">${o.order_sn}</span>
    <span class="order-status">${esc(o.order_status_str)}</span> 快递单号：<span class="tracking">${esc(o.tracking_number)}</span>
    备注：<span class="note" data-sn="${o.order_sn}">${o.remark_flag ? `<i class="note-flag" data-flag="${esc(o.remark_flag)}" style="color:${esc(o.remark_flag)}">⚑</i>` : ''}${o.remark_tag ? `<span class="note-tag">${esc(o.remark_tag)}</span>` : ''}<span class="note-preview">${esc(o.remark.length > 8 ? o.remark.slice(0, 8) + '…' : o.remark)}</span></span></td></tr>`
    + o.sku_list.map(l => `<tr class="sku"><td class="goods">${esc(l.goods)}</td><td class="spec">${esc(l.spec)}</td><td class="qty">${l.qty}</td><td class="code">${esc(l.code)}</td></tr>`).join('') + '</tbody>').join('')
    || '<tr><td>暂无数据</td></tr>';
  r.result.pageItems.forEach(o => $(`.note[data-sn="${o.order_sn}"]`).onclick = () => { $('#note-text').textContent = o.remark; $('#note-dialog').hidden = false; });
}
$('#search').onclick = () => { q = $('#keyword').value.trim(); load(1); };
$('#next').onclick = () => load(n + 1);
$('#note-close').onclick = () => $('#note-dialog').hidden = true;
load(1);
'''

@route('/orders/list')
def order_list(req, shop):
    return page(shop, '订单查询', '<input id="keyword" placeholder="订单号/快递单号"><button id="search">查询</button>'
                '<button id="next">下一页</button> 共 <span id="total">0</span> 条'
                '<div>商品 | 规格 | 数量 | 商家编码</div><table id="list"></table>'
                '<div id="note-dialog" class="note-dialog" hidden><h3>备注</h3><div id="note-text" class="note-full"></div><button id="note-close">关闭</button></div>',
                LIST_SCRIPT)

@route('/orders/detail')
def order_detail(req, shop):
    o = next((o for o in orders(shop) if o['sn'] == req.query.get('sn')), None)
    if o is None:
        return page(shop, '订单详情', '<div class="empty">订单不存在</div>')
    e = lambda s: html.escape(str(s))
    body = ('<div class="order-info">订单编号：<span class="order-sn">%s</span> 订单状态：<span class="order-status">%s</span></div><table class="goods">%s</table>'
            % (o['sn'], e(o['status']), ''.join('<tr><td class="goods">%s</td><td class="spec">%s</td><td class="qty">%d</td><td class="code">%s</td></tr>'
                                               % (e(l['goods']), e(l['spec']), l['qty'], e(l['code'])) for l in o['lines'])))
    if req.query.get('isLogistics') == 'true':
        steps = lambda key: ''.join('<li><span class="time">%s</span> <span class="text">%s</span></li>' % (e(s['time']), e(s['text'])) for s in o.get(key, []))
        body += ('<div class="logistics">发货状态：<span class="shipping">%s</span><div class="packages">%s</div>'
                 '<h3>物流进度</h3><ul class="logistics-progress">%s</ul><h3>售后进度</h3><ul class="aftersale-progress">%s</ul></div>'
                 % ('未发货' if o['status'] == '待发货' else e(o['status']),
                    ''.join('<div class="package">包裹%d <span class="carrier">%s</span> 运单号：<span class="tracking">%s</span></div>' % (i + 1, e(p['carrier']), e(p['tracking']))
                            for i, p in enumerate(packages(o))), steps('logistics'), steps('aftersale')))
    return page(shop, '订单详情', body)
