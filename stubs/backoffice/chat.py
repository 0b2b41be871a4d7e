# Stand-in for the back office's customer-service exam dialogue and chat-record search.
import json
from server import route, page, DATA

EXAMS = {}
ESC = "const $ = s => document.querySelector(s), esc = s => String(s).replace(/[&<>\"]/g, c => '&#' + c.charCodeAt(0) + ';');\n"

def question(i):
    qs = DATA['exam']['questions']
    return {'index': i, 'q': qs[i]['q']} if i < len(qs) else None

@route('/chat-merchant/index.html')
def exam(req, shop):
    EXAMS[shop['id']] = {}
    return page(shop, '客服考试', '<h2>客服对话考试</h2><div id="dialog"></div><div id="ask"><p>买家：<span class="buyer-question"></span></p>'
                '<textarea class="reply" placeholder="请输入回复"></textarea><button class="send">发送</button></div>'
                '<div id="result" hidden><p class="result"></p><button class="close" onclick="window.close()">关闭</button></div>',
                ESC + 'let cur = %s;' % json.dumps(question(0), ensure_ascii=False) + EXAM_SCRIPT)

EXAM_SCRIPT = r'''
const show = () => { $('.buyer-question').textContent = cur.q; $('.buyer-question').dataset.index = cur.index; $('.reply').value = ''; };
$('.send').onclick = async () => {
  const answer = $('.reply').value; $('.send').disabled = true;
  const r = await (await fetch('/chat-merchant/exam/answer', {method: 'POST', headers: {'Content-Type': 'application/json'},
    body: JSON.stringify({index: cur.index, answer})})).json();
  $('.send').disabled = false;
  $('#dialog').insertAdjacentHTML('beforeend', `<p>买家：${esc(cur.q)}</p><p>我：${esc(answer)} ${r.correct ? '✔' : '✘'}</p>`);
  if (r.next) return cur = r.next, show();
  $('#ask').hidden = true; $('#result').hidden = false;
  $('.result').textContent = `得分 ${r.score}，${r.passed ? '通过' : '未通过'}`;
  document.title = `客服考试 ${r.passed ? '通过' : '未通过'} ${r.score}分`;
};
show();
'''

@route('/chat-merchant/exam/answer', api=True)
def answer(req, shop):
    i, qs = int(req.body['index']), DATA['exam']['questions']
    marks = EXAMS.setdefault(shop['id'], {})
    marks[i] = all(k in str(req.body['answer']) for k in qs[i]['keys'])
    if i + 1 < len(qs):
        return {'success': True, 'correct': marks[i], 'next': question(i + 1)}
    score = round(100 * sum(marks.values()) / len(qs))
    return {'success': True, 'correct': marks[i], 'next': None, 'score': score, 'passed': score >= DATA['exam']['pass']}

def chats(shop, date):
    return [dict(c, messages=[m for m in c['messages'] if m['time'].startswith(date)]) for c in DATA['chats'] if c['shop'] == shop['id']]

@route('/latitude/search/message/getMessagesUsers', api=True)
def users(req, shop):
    b = req.body
    return {'success': True, 'result': {'users': [{'uid': c['uid'], 'nick': c['buyer']} for c in chats(shop, b.get('date', ''))
                                                  if b.get('buyer', '') in c['buyer'] and c['messages']]}}

@route('/latitude/search/message/getMessages', api=True)
def messages(req, shop):
    return {'success': True, 'result': {'messages': [m for c in chats(shop, req.body.get('date', '')) if c['uid'] == req.body.get('uid') for m in c['messages']]}}

@route('/mms-chat/search')
def search(req, shop):
    return page(shop, '聊天记录查询', '<h2>聊天记录查询</h2><input id="buyer" placeholder="买家昵称"><input id="date" type="date"><button id="search">查询</button>'
                '<div id="users"></div><table id="messages"></table>', ESC + SEARCH_SCRIPT)

SEARCH_SCRIPT = r'''
const post = (name, body) => fetch('/latitude/search/message/' + name, {method: 'POST', headers: {'Content-Type': 'application/json'},
  body: JSON.stringify(body)}).then(r => r.json());
$('#search').onclick = async () => {
  const date = $('#date').value, users = (await post('getMessagesUsers', {buyer: $('#buyer').value.trim(), date})).result.users;
  $('#users').innerHTML = users.map(u => `<span class="buyer">${esc(u.nick)}</span> `).join('') || '没有聊天记录';
  $('#messages').innerHTML = '';
  for (const u of users)
    $('#messages').insertAdjacentHTML('beforeend', (await post('getMessages', {uid: u.uid, date})).result.messages
      .map(m => `<tr><td>${esc(u.nick)}</td><td>${m.time}</td><td>${esc(m.from)}</td><td>${esc(m.text)}</td></tr>`).join(''));
};
'''
