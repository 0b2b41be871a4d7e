(action, query, ids) => {
  const $ = s => document.querySelector(s), text = e => e ? e.textContent.trim() : '';
  const shop = text($('.user-name-name .user-name-text')), box = $('#keyword');
  if (location.pathname != '/orders/list' || !shop || !box) return null;
  if (action == 'identity') return {shop};
  if (action == 'fill') {
    box.value = query;
    box.dispatchEvent(new Event('input', {bubbles: true}));
    return {shop};
  }
  if (action == 'search' || action == 'next') {
    const button = $(action == 'search' ? '#search' : '#next');
    if (button.disabled || (action == 'search' && box.value != query)) return null;
    button.click();
    return {};
  }
  if (action == 'read') {
    const orders = [...document.querySelectorAll('#list .order')], rows = [];
    for (const id of ids) {
      const order = orders.find(o => text(o.querySelector('.order-sn')) == id);
      if (!order) return null;
      for (const r of order.querySelectorAll('.sku'))
        rows.push({order: id, code: text(r.querySelector('.code')), goods: text(r.querySelector('.goods')), spec: text(r.querySelector('.spec')), qty: Number(text(r.querySelector('.qty')))});
    }
    return {shop, rows};
  }
  return {error: '未知操作：' + action};
}
