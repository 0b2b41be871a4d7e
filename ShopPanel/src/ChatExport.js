(() => {
  if (location.pathname !== '/mms-chat/search' || window.chatExportReady) return;
  window.chatExportReady = true;
/* bundled SheetJS */
  const got = {}, button = document.createElement('button');
  let users = [], date = '';
  const rows = () => users.flatMap(u => (got[u.uid + ' ' + date] || []).map(m => ({买家: u.nick, 时间: m.time, 发送方: m.from, 内容: m.text})));
  const count = () => button.textContent = `导出聊天记录（${rows().length}）`;
  window.chrome.webview.addEventListener('message', ({data}) => {
    if (data.type === 'getMessagesUsers') users = data.body.result.users, date = data.filter.date;
    else if (data.type === 'getMessages') got[data.filter.uid + ' ' + data.filter.date] = data.body.result.messages;
    count();
  });
  button.id = 'chat-export';
  button.onclick = () => {
    const book = XLSX.utils.book_new();
    XLSX.utils.book_append_sheet(book, XLSX.utils.json_to_sheet(rows(), {header: ['买家', '时间', '发送方', '内容']}), '聊天记录');
    XLSX.writeFile(book, `聊天记录_${Date.now()}.xlsx`);
  };
  count();
  const add = () => document.body.append(button);
  document.readyState === 'loading' ? document.addEventListener('DOMContentLoaded', add) : add();
})();
