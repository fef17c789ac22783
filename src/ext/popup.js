// 이 탭의 로그인을 보이고, 검색하고, 채우거나 복사해요
const ask = msg => new Promise(ok => chrome.runtime.sendMessage(msg, r => ok(chrome.runtime.lastError ? { ok: false, error: chrome.runtime.lastError.message } : r)));
const q = document.getElementById('q'), list = document.getElementById('list'), err = document.getElementById('err');
let tab = null, asked = 0;

function button(text, f) { const b = document.createElement('button'); b.textContent = text; b.addEventListener('click', f); return b; }
function copy(text) { navigator.clipboard.writeText(text).then(() => { err.textContent = '복사했어요'; }); }

// 마지막으로 물은 것의 답만 보여요
async function showLatest(msg) { const n = ++asked, res = await ask(msg); if (n === asked) show(res); }
function show(res) {
  list.textContent = '';
  err.textContent = res.ok ? (res.items.length ? '' : '맞는 항목이 없어요') : res.error || '열지 못했어요';
  for (const it of res.items || []) {
    const row = document.createElement('div');
    row.className = 'item';
    const title = document.createElement('div'), sub = document.createElement('div');
    title.textContent = it.title; sub.className = 'muted'; sub.textContent = `${it.username || '(아이디 없음)'} · ${it.owner}`;
    row.append(title, sub, button('채우기', async () => {
      const got = await ask({ action: 'get', id: it.id, url: tab.url });
      if (!got.ok) { err.textContent = got.error || '채우지 못했어요'; return; }
      chrome.tabs.sendMessage(tab.id, { t: 'fill', item: got.item });
      window.close();
    }), button('아이디', () => copy(it.username)), button('비밀번호', () => copy(it.password)));
    if (it.code) row.append(button('코드', () => copy(it.code)));
    list.append(row);
  }
}

chrome.tabs.query({ active: true, currentWindow: true }, tabs => {
  tab = tabs[0] || { url: '' };
  showLatest({ action: 'list', url: tab.url || '' });
});
q.addEventListener('input', () => showLatest(q.value ? { action: 'search', q: q.value } : { action: 'list', url: tab.url || '' }));
q.focus();
