(async () => {
  const day = 'REPORT_DAY', $ = s => document.querySelector(s), sleep = ms => new Promise(r => setTimeout(r, ms));
  const until = async f => { for (let i = 0; i < 100; i++) { if (f()) return; await sleep(200); } throw '列表加载超时'; };
  try {
    if (!location.pathname.endsWith(IS_REFUND ? '/aftersale_list' : '/work_order/list') || !$('.list')) throw '页面不是售后列表（未登录？）';
    [...document.querySelectorAll('.tab')].find(t => t.textContent.startsWith('全部')).click();
    let n = 0, page = 1;
    for (;;) {
      await until(() => !$('.list.loading') && $('.pager-info').textContent.startsWith(`第 ${page}/`));
      n += [...document.querySelectorAll('.list tbody td.applied')].filter(td => td.textContent.startsWith(day + ' ')).length;
      if ($('.pager-next').disabled) break;
      $('.pager-next').click(); page++;
    }
    window.manualCount = n;
  } catch (e) { window.manualCount = {error: String(e)}; }
})();
