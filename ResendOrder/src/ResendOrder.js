(async () => {
  const I = window.resendInput, order = I.order, view = I.viewIssue, $ = s => document.querySelector(s);
  const sleep = ms => new Promise(r => setTimeout(r, ms)), done = r => { window.resendResult = r; };
  const norm = s => String(s || '').replace(/\s+/g, '');
  const set = (el, v) => { el.value = v; el.dispatchEvent(new Event('input', {bubbles: true})); };
  let stage = '打开手工单页', submitted = false;
  const until = async (f, ms = 15000) => {
    for (const end = Date.now() + ms; ; await sleep(50)) {
      if (window.resendAccessCode) throw 'access';
      const v = f();
      if (v || Date.now() > end) return v;
    }
  };
  const rows = () => {
    const i = [...$('#manual thead').rows[0].cells].findIndex(c => c.textContent.trim() === I.manualField);
    if (i < 0) throw new Error(`手工单列表没有「${I.manualField}」列`);
    return [...$('#manual tbody').rows].filter(r => r.cells[i].textContent.includes(order));
  };
  try {
    if (!await until(() => $('#manual')?.dataset.loaded)) throw new Error('手工单列表未加载');
    if (view === 'manual') {
      stage = '筛选手工单'; set($('#filter'), order);
      return done({order, count: rows().filter(r => !r.hidden).length});
    }
    stage = '关联原单';
    const res = $('#link-result');
    for (let i = 1; ; i++) {
      window.resendAssociationLimited = false;
      set($('#link-order'), order); $('#link').click();
      if (!await until(() => res.dataset.state !== 'loading')) throw new Error('原单关联无响应');
      if (res.dataset.state === 'ok') break;
      const limited = await until(() => window.resendAssociationLimited, 1000);
      if (!limited) return done(view ? {message: `原订单 ${order} 关联失败：${res.textContent}`} :
        {state: 'review', reason: 'link', order, message: res.textContent});
      if (i === 4) return done(view ? {message: '原单关联查询过于频繁，请稍后再看'} :
        {state: 'review', reason: 'throttled', order, message: `原单关联查询过于频繁，已试 ${i} 次`});
      await sleep(2500);
    }
    const spec = $('.linked-spec').textContent.trim();
    if (view) return done({order, spec});
    if (norm(spec) !== norm(I.registeredSpec)) return done({state: 'review', reason: 'spec', order, spec, registeredSpec: I.registeredSpec});
    stage = '核对手工单';
    const existing = rows();
    if (existing.length) return done({state: 'review', reason: 'manual', order, count: existing.length, manualOrders: existing.map(r => r.cells[0].textContent)});
    if (I.create !== true) return done({state: 'ready', order, spec});
    stage = '提交手工单';
    const field = name => [...document.querySelectorAll('#create label')].find(l => l.textContent.trim() === name)?.querySelector('input');
    for (const [k, v] of [['店铺', I.masterName], ['规格', I.registeredSpec], [I.manualField, order]]) {
      const el = field(k);
      if (el && !el.readOnly) set(el, v);
    }
    if (field('原订单号').value !== order) throw new Error('表单未带出原订单号');
    window.resendCreationReply = null; submitted = true;
    $('#create button[type=submit]').click();
    const reply = await until(() => window.resendCreationReply, 20000);
    if (!reply) return done({state: 'uncertain', order, message: '已提交，未收到创建结果'});
    if (!reply.accepted) return done({state: 'rejected', order, message: reply.message, code: reply.code});
    stage = '确认手工单';
    const row = (await until(() => rows()[0], 10000));
    done({state: 'created', order, spec: I.registeredSpec, manualOrder: row ? row.cells[0].textContent : '', listed: !!row});
  } catch (e) {
    if (e === 'access') { if (!view) done({access: window.resendAccessCode, beforeSubmit: !submitted, message: stage + '时访问受限'}); }
    else done(view ? {message: `${stage}失败：${e.message || e}`} : {state: submitted ? 'uncertain' : 'review', reason: 'page', order, message: `${stage}失败：${e.message || e}`});
  }
})();
