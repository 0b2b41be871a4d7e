# Stand-in for the back office's after-sales lists (refunds, tickets): filter tabs with counts, rows paged by a POST api.
import html
from server import route, page, DATA

SCRIPT = '''let filter = '', pageNo = 1;
const list = document.querySelector('.list'), info = document.querySelector('.pager-info'), next = document.querySelector('.pager-next');
async function load() {
  list.classList.add('loading'); next.disabled = true;
  const r = (await (await fetch(API, {method: 'POST', headers: {'Content-Type': 'application/json'}, body: JSON.stringify({filter, page: pageNo, pageSize: 5})})).json()).result;
  const pages = Math.max(1, Math.ceil(r.total / 5));
  list.tBodies[0].innerHTML = r.list.map(x => `<tr><td class="sn">${x.sn}</td><td class="applied">${x.applied}</td><td class="type">${x.type}</td><td class="status">${x.status}</td></tr>`).join('');
  info.textContent = `第 ${pageNo}/${pages} 页 共 ${r.total} 条`;
  next.disabled = pageNo >= pages; list.classList.remove('loading');
}
document.querySelectorAll('.tab').forEach(t => t.onclick = () => {
  document.querySelector('.tab.active').classList.remove('active'); t.classList.add('active');
  filter = t.dataset.filter; pageNo = 1; load();
});
next.onclick = () => { pageNo++; load(); };
load();'''


def records(shop, key, status=''):
    return sorted((r for r in DATA[key] if r['shop'] == shop['id'] and status in ('', r['status'])), key=lambda r: r['applied'], reverse=True)


def register(path, key, title, statuses, count_all):
    api = '/aftersales/api/' + path.replace('/', '_')

    @route('/aftersales/' + path)
    def list_page(req, shop):
        tabs = [('', '全部' + ('(%d)' % len(records(shop, key)) if count_all else ''))]
        tabs += [(s, '%s(%d)' % (s, len(records(shop, key, s)))) for s in statuses]
        body = ('<h2>%s</h2><div class="tabs">%s</div><table class="list"><thead><tr><th>订单编号</th><th>申请时间</th><th>类型</th>'
                '<th>状态</th></tr></thead><tbody></tbody></table><div class="pager"><span class="pager-info"></span>'
                '<button class="pager-next">下一页</button></div>') % (title, ''.join(
                    '<a class="tab%s" data-filter="%s">%s</a>' % (' active' if not s else '', html.escape(s), label) for s, label in tabs))
        return page(shop, title, body, 'const API = %r;\n%s' % (api, SCRIPT))

    @route(api, api=True)
    def list_api(req, shop):
        b = req.body
        size, n = int(b.get('pageSize', 5)), int(b.get('page', 1))
        found = records(shop, key, b.get('filter', ''))
        return {'success': True, 'result': {'total': len(found), 'list': found[(n - 1) * size:n * size]}}


register('aftersale_list', 'refunds', '售后列表', ['待商家处理', '待买家退货', '退款成功', '退款关闭'], True)
register('work_order/list', 'tickets', '工单列表', ['待处理', '处理中', '已完结'], False)
