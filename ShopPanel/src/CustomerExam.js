(catalog) => {
  if (location.pathname !== '/chat-merchant/index.html') return;
  let answered;
  setInterval(() => {
    const q = document.querySelector('.buyer-question'), hit = q && catalog.find(e => e.q === q.textContent.trim());
    if (!hit || q.dataset.index === answered) return;
    answered = q.dataset.index;
    const box = document.querySelector('.reply');
    box.value = hit.a;
    box.dispatchEvent(new Event('input', {bubbles: true}));
    document.querySelector('.send').click();
  }, 300);
}
