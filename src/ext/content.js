// 로그인 페이지: 열면 채우고, 칸을 누르면 고를 목록을 보이고, 새 로그인은 저장할지 물어요
(() => {
  const ask = msg => new Promise(ok => chrome.runtime.sendMessage(msg, r => ok(chrome.runtime.lastError || !r ? { ok: false } : r)));
  const shown = e => !!(e.offsetWidth || e.offsetHeight || e.getClientRects().length);
  const passwordField = () => [...document.querySelectorAll('input[type=password]')].find(shown);
  const userField = pw => {
    let u = null;
    for (const i of (pw.form || document).querySelectorAll('input')) {
      if (i === pw) break;
      if (shown(i) && /^(text|email|tel|)$/i.test(i.getAttribute('type') || '')) u = i;
    }
    return u;
  };
  const set = (el, v) => {
    if (!el || v == null) return;
    Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set.call(el, v);
    el.dispatchEvent(new Event('input', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
  };
  const fill = item => {
    const pw = passwordField();
    if (!pw || !item) return;
    set(userField(pw), item.username);
    set(pw, item.password);
    if (item.submit && pw.form) pw.form.requestSubmit ? pw.form.requestSubmit() : pw.form.submit();
  };
  chrome.runtime.onMessage.addListener(m => { if (m && m.t === 'fill') fill(m.item); });

  // 고를 목록 (제목 · 아이디 · 누구 것)
  let box = null;
  const close = () => { if (box) box.remove(); box = null; };
  const suggest = async field => {
    const res = await ask({ action: 'peek', url: location.href });
    close();
    if (!res.ok || !res.items || !res.items.length) return;
    const r = field.getBoundingClientRect();
    box = document.createElement('div');
    box.style.cssText = `position:absolute;z-index:2147483647;left:${r.left + scrollX}px;top:${r.bottom + scrollY + 2}px;min-width:${r.width}px;` +
      'background:#fff;border:1px solid #bbb;border-radius:6px;box-shadow:0 4px 12px rgba(0,0,0,.15);font:13px sans-serif;color:#222';
    for (const it of res.items) {
      const row = document.createElement('div');
      row.style.cssText = 'padding:6px 10px;cursor:pointer';
      row.textContent = `🔑 ${it.title} · ${it.username || '(아이디 없음)'} · ${it.owner}`;
      row.addEventListener('mousedown', async e => {
        e.preventDefault(); close();
        const got = await ask({ action: 'get', id: it.id, url: location.href });
        if (got.ok) fill(got.item);
      });
      box.append(row);
    }
    document.body.append(box);
  };
  document.addEventListener('focusin', e => {
    const pw = passwordField(), t = e.target;
    if (pw && (t === pw || t === userField(pw))) suggest(t);
  });
  document.addEventListener('focusout', () => setTimeout(close, 150));

  // 새 로그인이나 바뀐 비밀번호는 저장할지 물어요 (페이지가 넘어가도 같은 탭에서 이어 물어요)
  const KEY = 'prilenix-offer';
  const offer = async () => {
    const p = JSON.parse(sessionStorage.getItem(KEY) || 'null');
    if (!p) return;
    const res = await ask({ action: 'check', host: p.host, username: p.username, password: p.password });
    if (!res.ok || (res.state !== 'new' && res.state !== 'update')) { sessionStorage.removeItem(KEY); return; }
    if (document.getElementById(KEY)) return;
    const bar = document.createElement('div');
    bar.id = KEY;
    bar.style.cssText = 'position:fixed;z-index:2147483647;top:0;left:0;right:0;padding:10px 14px;background:#2d6cdf;color:#fff;font:14px sans-serif;display:flex;gap:10px;align-items:center';
    const btn = (text, f) => { const b = document.createElement('button'); b.textContent = text; b.addEventListener('click', () => { sessionStorage.removeItem(KEY); bar.remove(); f(); }); return b; };
    const text = document.createElement('span');
    text.style.flex = '1';
    text.textContent = res.state === 'update' ? `PRISAVIO Pass: ${p.host} 의 바뀐 비밀번호를 저장할까요?` : `PRISAVIO Pass: ${p.host} 로그인을 저장할까요?`;
    const save = async () => { // 저장하지 못하면 그 까닭을 바에 다시 보여요
      const r = await ask({ action: 'save', host: p.host, username: p.username, password: p.password, title: p.title });
      if (!r.ok) { text.textContent = r.error || 'PRISAVIO Pass: 저장하지 못했어요'; document.body.append(bar); }
    };
    bar.append(text, btn('저장', save), btn('아니요', () => {}));
    document.body.append(bar);
  };
  document.addEventListener('submit', e => {
    const pw = [...e.target.querySelectorAll('input[type=password]')].find(i => i.value);
    if (!pw) return;
    const u = userField(pw);
    sessionStorage.setItem(KEY, JSON.stringify({ host: location.host, username: u ? u.value : '', password: pw.value, title: document.title || location.host }));
    offer();
  }, true);

  if (passwordField()) ask({ action: 'auto', url: location.href }).then(res => { if (res.ok) fill(res.item); });
  offer();
})();
