(name, a) => {
  const $ = s => document.querySelector(s), $$ = s => [...document.querySelectorAll(s)], t = e => e ? e.textContent.trim() : '', in_ = (e, s) => t(e && e.querySelector(s));
  const shop = t($('.user-name-name .user-name-text')), list = $('.list'), info = t($('.pager-info')), busy = !list || list.classList.contains('loading') || !info;
  if (name == 'listStatus') return {path: location.pathname, shop, filter: t($('.tab.active')), info, loading: busy, rows: $$('.list tbody tr').length};
  if (location.pathname == '/login') return {error: '该店未登录商家后台'};
  if (a.path && location.pathname != a.path || !shop || document.readyState == 'loading') return null;
  if (a.shop && shop != a.shop) return {error: `页面店铺为「${shop}」，不是「${a.shop}」`};
  if (name == 'identity') return {shop};
  if (['filter', 'page', 'next'].includes(name)) {
    const tab = $$('.tab').find(e => t(e).replace(/\(\d+\)$/, '') == a.filter), at = info.match(/第 (\d+)\/\d+ 页 共 (\d+) 条/), more = $('.pager-next');
    if (!tab) return {error: `列表没有「${a.filter}」筛选`};
    if (busy || !at) return null;
    if (!tab.classList.contains('active')) return name == 'filter' ? (tab.click(), null) : {error: `「${a.filter}」筛选已被切换`};
    if (name == 'filter') return {total: +(t(tab).match(/\((\d+)\)$/) || [0, -1])[1]};
    if (name == 'next') return +at[1] > a.page ? {} : more.disabled ? {error: '没有下一页'} : (more.click(), {});
    if (+at[1] != a.page) return null;
    const rows = $$('.list tbody tr').map(r => ({order: in_(r, '.sn'), applied: in_(r, '.applied'), type: in_(r, '.type'), status: in_(r, '.status')}));
    return {total: +at[2], rows, next: !more.disabled, seen: new Date().toISOString()};
  }
  if (location.pathname == '/orders/detail') {
    if ($('.empty')) return {error: `订单详情：${t($('.empty'))}`};
    if (t($('.order-sn')) != a.order || new URLSearchParams(location.search).get('sn') != a.order) return null;
    const status = t($('.order-status')), shipping = t($('.shipping')), packages = $$('.package').map(p => ({carrier: in_(p, '.carrier'), tracking: in_(p, '.tracking')}));
    const steps = s => $$(s + ' li').map(l => ({time: in_(l, '.time'), text: in_(l, '.text')}));
    if (name == 'openDetail') return {order: a.order, status, goods: $$('table.goods tr').map(r => ({goods: in_(r, '.goods'), spec: in_(r, '.spec'), qty: +in_(r, '.qty'), code: in_(r, '.code')}))};
    if (!$('.logistics')) return null;
    if (name == 'packages') return !packages.length ? {error: `该订单没有包裹（${shipping}）`} : packages.some(p => !p.tracking) ? null : {order: a.order, shipping, packages};
    if (name == 'freight') return packages.some(p => p.tracking) ? {tracking: packages.map(p => p.tracking).filter(x => x), shipping} : null;
    if (name == 'followUp') return $('.logistics-progress') || $('.aftersale-progress') ? {logistics: steps('.logistics-progress'), aftersale: steps('.aftersale-progress')} : null;
  }
  const key = $('#keyword');
  if (!key) return null;
  if (name == 'fill') return key.value == a.order || (key.value = a.order, key.dispatchEvent(new Event('input', {bubbles: true}))), {shop};
  if (key.value != a.order) return {error: '查询框里不是该订单号'};
  if (name == 'search') return $('#search').click(), {};
  const shown = t($('#list')), rows = $$('#list .order'), row = rows[0], dialog = $('#note-dialog');
  if (shown == '暂无数据') return {error: `订单列表查无此单 ${a.order}`};
  if (rows.length != 1 || in_(row, '.order-sn') != a.order) return null;
  const status = in_(row, '.order-status'), flag = row.querySelector('.note-flag'), note = {preview: in_(row, '.note-preview'), flag: flag ? flag.dataset.flag : '', tag: in_(row, '.note-tag')};
  if (name == 'openNote') return dialog.hidden && row.querySelector('.note').click(), {unshipped: status == '待发货', orderStatus: status, ...note};
  if (name == 'readNote') {
    const remark = t($('#note-text'));
    return dialog.hidden || ['preview', 'flag', 'tag'].some(k => note[k] != a[k]) || !remark.startsWith(note.preview.replace(/…$/, '')) ? null : {remark};
  }
  return {error: `未知操作 ${name}`};
}
