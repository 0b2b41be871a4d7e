(async () => {
  const order = String(window.resendInput.order), $ = s => document.querySelector(s), sleep = ms => new Promise(r => setTimeout(r, ms));
  const done = r => { window.resendResult = r; }, text = (e, s) => e.querySelector(s).textContent.trim();
  const until = async (f, what, ms = 15000) => {
    for (const end = Date.now() + ms; ; await sleep(50)) {
      if (window.resendAccessCode) throw 'access';
      if (f()) return;
      if (Date.now() > end) { if (what) throw new Error(what + '未显示'); return; }
    }
  };
  try {
    const t = $('#delivered'), k = $('#keyword');
    k.value = order; k.dispatchEvent(new Event('input', {bubbles: true})); $('#search').click();
    await until(() => t.dataset.q === order && t.dataset.state !== 'loading', '已发货订单查询结果');
    if (t.dataset.state === 'error') return await until(() => false, '', 1000), done({error: $('#list-status').textContent});
    const row = [...t.tBodies[0].rows].find(r => r.cells[0].textContent.trim() === order);
    if (!row) return done({error: `已发货订单中没有 ${order}`});
    const button = row.querySelector('button.multi');
    if (!button) return done({order, multi: false, packages: [{carrier: text(row, 'td:nth-child(2)'), tracking: text(row, 'td:nth-child(3)')}]});
    button.click();
    const p = $('#packages-panel');
    await until(() => !p.hidden && p.dataset.order === order && p.dataset.state !== 'loading', '多包裹面板');
    const packages = [...p.querySelectorAll('.package')].map(e => ({carrier: text(e, '.carrier'), tracking: text(e, '.tracking')}));
    done(p.dataset.state === 'done' && packages.length > 1 && packages.every(x => x.tracking) ? {order, multi: true, packages} :
      {detailIssue: `订单 ${order} 的多包裹面板未列出各运单：${text(p, '.panel-status')}`});
  } catch (e) {
    if (e !== 'access') done({error: `读取已发货订单失败：${e.message || e}`});
  }
})();
