'use strict';
// The program's pages: #/ main, #/prompt, #/banner, #/session. Commands go to the shell as {id, cmd, args}
// and come back as {id, ok, data | error}; the shell's events arrive as {evt, data}.
const wv = window.chrome.webview, el = document.getElementById('app'), on = {}, pending = {};
let lang = 'sq', nextId = 0, build = () => {};
const T = (sq, en) => lang === 'en' ? en : sq;
const $ = id => document.getElementById(id);
const esc = s => String(s ?? '').replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const call = (cmd, args) => new Promise((res, rej) => { pending[++nextId] = { res, rej }; wv.postMessage({ id: nextId, cmd, args }); });

wv.addEventListener('message', e => {
  const m = e.data, p = pending[m.id];
  if (m.evt) on[m.evt]?.(m.data);
  else if (p) { delete pending[m.id]; m.ok ? p.res(m.data) : p.rej(new Error(m.error)); }
});
window.onerror = (message, src, line, col, err) => { call('uiError', { message: String(message), stack: err?.stack || `${src}:${line}:${col}` }); };
const theme = mode => document.body.classList.toggle('dark', mode === 'dark' || mode === 'system' && matchMedia('(prefers-color-scheme: dark)').matches);
on.theme = theme;
on.lang = l => { lang = l; build(); };
const showError = msg => { if ($('error')) $('error').textContent = msg; else if (msg) on['session.notice']?.(msg); };
async function act(fn) { showError(''); try { return await fn(); } catch (e) { showError(e.message); } }
// Buttons name their action in data-do; the page's table of actions runs it.
const actions = {};
document.addEventListener('click', e => { const b = e.target.closest('[data-do]'); if (b) act(() => actions[b.dataset.do](b)); });
const PERMS = () => ({ view: T('Të shohë ekranin', 'See the screen'), control: T('Të kontrollojë miun dhe tastierën', 'Control mouse and keyboard'),
  clipboard: T('Clipboard-in', 'The clipboard'), files: T('Të dërgojë fajlla', 'Send files') });

function mainPage() {
  let S = {}, step = null;
  const v = id => $(id).value.trim();
  build = () => {
    el.innerHTML = `<main>
<section><h2>${T('Ky kompjuter', 'This computer')}</h2>
  <div class="muted">ID</div><div class="big" id="devId"></div>
  <div class="muted">${T('Fjalëkalimi i përkohshëm', 'Temporary password')}</div><div class="big" id="pwd"></div>
  <button data-do="copyId">${T('Kopjo ID-në', 'Copy ID')}</button><button data-do="copyPwd">${T('Kopjo fjalëkalimin', 'Copy password')}</button><button data-do="regen">${T('Fjalëkalim i ri', 'New password')}</button>
  <p id="status"></p><div id="host"></div>
  <h2>${T('Shërbimi dhe qasja pa pranim', 'Service and unattended access')}</h2><div id="svc"></div>
</section>
<section><h2>${T('Tekniku', 'Technician')}</h2>
  <div id="out">
    <p><input id="email" placeholder="Email"><input id="pass" type="password" placeholder="${T('Fjalëkalimi', 'Password')}"><button data-do="login">${T('Hyr', 'Sign in')}</button></p>
    <p><input id="rName" placeholder="${T('Emri', 'Name')}"><input id="rOrg" placeholder="${T('Organizata', 'Organization')}"><button data-do="register">${T('Regjistrohu', 'Sign up')}</button>
      <span class="muted">${T('(me email-in dhe fjalëkalimin më lart)', '(with the e-mail and password above)')}</span></p>
    <div id="step"></div>
  </div>
  <div id="in">
    <p id="who"></p>
    <p><input id="cId" placeholder="ID"><input id="cPwd" placeholder="${T('Fjalëkalimi (bosh: pa pranim)', 'Password (empty: unattended)')}"><button data-do="connect">${T('Lidhu', 'Connect')}</button></p>
    <p class="muted" id="progress"></p>
    <h2>${T('Pajisjet e mia', 'My devices')} <button data-do="lists">${T('Rifresko', 'Refresh')}</button></h2><div id="devices"></div>
    <h2>${T('Sesionet e mia', 'My sessions')}</h2><div id="sessions"></div>
    <p><button data-do="enrollCode">${T('Kod regjistrimi për një pajisje', 'Enrollment code for a device')}</button> <b id="code"></b></p>
    <p><input id="cur" type="password" placeholder="${T('Fjalëkalimi aktual', 'Current password')}"><input id="next" type="password" placeholder="${T('Fjalëkalimi i ri', 'New password')}"><button data-do="changePwd">${T('Ndrysho fjalëkalimin', 'Change password')}</button></p>
    <button data-do="logout">${T('Dil', 'Sign out')}</button>
  </div>
</section>
<section><h2>${T('Cilësimet', 'Settings')}</h2>
  <label><input type="checkbox" id="forceRelay"> ${T('Gjithmonë përmes relay-t', 'Always through the relay')}</label><br>
  <label><input type="checkbox" id="allowDirect"> ${T('Lejo lidhjet direkte', 'Allow direct connections')}</label><br>
  <select id="theme"><option value="light">${T('E çelët', 'Light')}</option><option value="dark">${T('E errët', 'Dark')}</option><option value="system">${T('Si sistemi', 'As the system')}</option></select>
  <select id="lang"><option value="sq">Shqip</option><option value="en">English</option></select>
  <p id="update"></p><p class="muted" id="version"></p>
</section></main>
<p class="err" id="error"></p><p id="info"></p>`;
    $('forceRelay').onchange = $('allowDirect').onchange = () => act(() => call('setSettings', { forceRelay: $('forceRelay').checked, allowDirect: $('allowDirect').checked }));
    $('theme').onchange = () => act(() => call('setTheme', { mode: $('theme').value }));
    $('lang').onchange = () => act(() => call('setLang', { lang: $('lang').value }));
    render();
  };
  function render() {
    if (!$('devId')) return;
    const h = S.host, P = PERMS();
    $('devId').textContent = (S.deviceId || '—').replace(/(\d{3})(?=\d)/g, '$1 ');
    $('pwd').textContent = S.password || '—';
    $('status').innerHTML = `${T('Gjendja', 'Status')}: <b>${esc({ Starting: T('Po niset', 'Starting'), Online: T('Në linjë', 'Online'), Offline: T('Jashtë linje', 'Offline') }[S.status] || S.status)}</b> <span class="err">${esc(S.error)}</span>`;
    $('host').innerHTML = h ? `<p><b>${esc(h.technician)}</b> (${esc(h.organization)}) ${T('është i lidhur', 'is connected')} · ${esc(h.mode)} · ${esc(h.transport)}<br>
      ${h.permissions.map(p => esc(P[p] || p)).join(', ')}</p><button data-do="block">${T('Blloko kontrollin', 'Block control')}</button><button data-do="endHost">${T('Përfundo sesionin', 'End the session')}</button>` : '';
    $('svc').innerHTML = (S.serviceInstalled
      ? `<button data-do="uninstall">${T('Çinstalo shërbimin', 'Uninstall the service')}</button>`
      : `<button data-do="install">${T('Instalo shërbimin', 'Install the service')}</button>`) +
      (S.unattended ? `<p>${T('Qasja pa pranim është aktive për', 'Unattended access is on for')} «${esc(S.organization)}» <button data-do="disable">${T('Çaktivizo', 'Disable')}</button></p>`
        : S.serviceInstalled ? `<p><input id="enroll" placeholder="${T('Kodi i regjistrimit', 'Enrollment code')}"><button data-do="enable">${T('Aktivizo qasjen pa pranim', 'Enable unattended access')}</button></p>` : '');
    $('out').classList.toggle('hide', !!S.user);
    $('in').classList.toggle('hide', !S.user);
    if (S.user) $('who').innerHTML = `<b>${esc(S.user.name)}</b> · ${esc(S.user.email)} · ${esc(S.user.organization)}`;
    $('forceRelay').checked = !!S.settings?.forceRelay;
    $('allowDirect').checked = !!S.settings?.allowDirect;
    $('theme').value = S.settings?.theme || 'light';
    $('lang').value = lang;
    $('update').innerHTML = S.update ? `${T('Versioni', 'Version')} ${esc(S.update)} ${T('është gati.', 'is ready.')} <button data-do="update">${T('Përditëso', 'Update')}</button>` : '';
    $('version').textContent = 'FentaVio ' + (S.version || '');
  }
  // A sign-in step: null means signed in; else the MFA or sign-up code the server asks for next.
  async function next(r) {
    step = r;
    if (r?.mfa === 'setup') Object.assign(step, await call('mfaSetup', { mfaToken: r.mfaToken }));
    $('step').innerHTML = !r ? '' : `<p>${r.signupToken ? T('Shkruaj kodin që të erdhi me email.', 'Enter the code sent to your e-mail.')
      : r.secret ? `${T('Shto këtë çelës në aplikacionin e autentikimit', 'Add this key to your authenticator app')}: <b>${esc(r.secret)}</b><br><span class="muted">${esc(r.uri)}</span><br>${T('pastaj shkruaj kodin', 'then enter its code')}`
      : T('Shkruaj kodin nga aplikacioni i autentikimit.', 'Enter the code from your authenticator app.')}</p>
      <input id="otp" placeholder="${T('Kodi', 'Code')}"><button data-do="verify">${T('Vazhdo', 'Continue')}</button>${r.signupToken ? `<button data-do="resend">${T('Dërgoje përsëri', 'Send again')}</button>` : ''}`;
    if (!r) actions.lists();
  }
  const table = (rows, cells) => `<table>${rows.map(r => `<tr>${cells(r).map(c => `<td>${c}</td>`).join('')}</tr>`).join('')}</table>`;
  Object.assign(actions, {
    copyId: () => call('copyText', S.deviceId || ''),
    copyPwd: () => call('copyText', S.password || ''),
    regen: () => call('regeneratePassword'),
    block: () => call('revokeControl'),
    endHost: () => call('endHostSession'),
    install: async () => { $('info').textContent = await call('installService'); },
    uninstall: async () => { $('info').textContent = await call('uninstallService'); },
    enable: async () => { $('info').textContent = await call('enableUnattended', { code: v('enroll') }); },
    disable: () => call('disableUnattended'),
    update: () => call('applyUpdate'),
    login: async () => next(await call('login', { email: v('email'), password: $('pass').value })),
    register: async () => next(await call('register', { email: v('email'), name: v('rName'), organization: v('rOrg'), password: $('pass').value })),
    resend: () => call('registerResend', { signupToken: step.signupToken }),
    verify: async () => next(step.signupToken ? await call('registerVerify', { signupToken: step.signupToken, code: v('otp') })
      : await call('mfaVerify', { mfaToken: step.mfaToken, code: v('otp') })),
    logout: () => call('logout'),
    changePwd: async () => { await call('changePassword', { current: $('cur').value, next: $('next').value }); $('info').textContent = T('Fjalëkalimi u ndryshua.', 'The password was changed.'); },
    connect: async () => { await call('connect', { deviceId: v('cId'), password: v('cPwd') }); $('progress').textContent = ''; },
    connectTo: async b => { await call('connect', { deviceId: b.dataset.id }); $('progress').textContent = ''; },
    enrollCode: async () => { $('code').textContent = (await call('api', { method: 'POST', path: '/api/org/enrollment-codes' })).code; },
    lists: async () => {
      const [d, s] = await Promise.all([call('listDevices'), call('listSessions')]);
      $('devices').innerHTML = table(d, x => [esc(x.name), esc(x.id), x.online ? T('në linjë', 'online') : T('jashtë linje', 'offline'),
        `<button data-do="connectTo" data-id="${esc(x.id)}" ${x.online ? '' : 'disabled'}>${T('Lidhu', 'Connect')}</button>`]);
      $('sessions').innerHTML = table(s, x => [esc(x.deviceName), esc(x.mode), new Date(x.started).toLocaleString(), esc(x.reason || (x.ended ? '' : T('aktiv', 'active')))]);
    },
  });
  on.state = s => { const was = S.user; S = s; render(); if (s.user && !was) act(actions.lists); };
  on.connectProgress = m => { $('progress').textContent = m; };
  build();
  return call('getState').then(on.state);
}

function promptPage() {
  let p;
  build = () => {
    if (!p) return;
    const P = PERMS();
    el.innerHTML = `<section><h2>${esc(p.technician)} (${esc(p.organization)}) ${T('kërkon të lidhet me këtë kompjuter.', 'asks to connect to this computer.')}</h2>
      ${p.wants.map(w => `<label><input type="checkbox" checked value="${esc(w)}"> ${esc(P[w] || w)}</label><br>`).join('')}
      <p><button data-do="accept">${T('Prano', 'Accept')}</button><button data-do="refuse">${T('Refuzo', 'Refuse')}</button></p></section>`;
  };
  actions.accept = () => call('respondPrompt', { accept: true, permissions: [...el.querySelectorAll('input:checked')].map(i => i.value) });
  actions.refuse = () => call('respondPrompt', { accept: false, permissions: [] });
  return call('getPrompt').then(r => { p = r; build(); });
}

function bannerPage() {
  let h = null;
  build = () => {
    el.innerHTML = `<div class="banner"><b>${h ? `${esc(h.technician)} (${esc(h.organization)}) ${T('është i lidhur me këtë kompjuter', 'is connected to this computer')}` : T('Sesion aktiv', 'Active session')}</b>
      <button data-do="block" ${h && !h.permissions.includes('control') ? 'disabled' : ''}>${T('Blloko kontrollin', 'Block control')}</button><button data-do="end">${T('Përfundo', 'End')}</button></div>`;
  };
  actions.block = () => call('revokeControl');
  actions.end = () => call('endHostSession');
  on.state = s => { h = s.host; build(); };
  return call('getState').then(on.state);
}

// Scan codes (set 1) for the page's keys, used while no low-level hook is active; [code, extended].
const SCAN = { Escape: [1], Minus: [12], Equal: [13], Backspace: [14], Tab: [15], BracketLeft: [26], BracketRight: [27], Enter: [28],
  ControlLeft: [29], Semicolon: [39], Quote: [40], Backquote: [41], ShiftLeft: [42], Backslash: [43], Comma: [51], Period: [52],
  Slash: [53], ShiftRight: [54], AltLeft: [56], Space: [57], CapsLock: [58], F11: [87], F12: [88], ControlRight: [29, 1], AltRight: [56, 1],
  Home: [71, 1], ArrowUp: [72, 1], PageUp: [73, 1], ArrowLeft: [75, 1], ArrowRight: [77, 1], End: [79, 1], ArrowDown: [80, 1],
  PageDown: [81, 1], Insert: [82, 1], Delete: [83, 1], MetaLeft: [91, 1] };
[['1234567890', 2], ['QWERTYUIOP', 16], ['ASDFGHJKL', 30], ['ZXCVBNM', 44]].forEach(([keys, first]) =>
  [...keys].forEach((k, i) => { SCAN[(k > '9' ? 'Key' : 'Digit') + k] = [first + i]; }));
for (let i = 1; i <= 10; i++) SCAN['F' + i] = [58 + i];

function sessionPage() {
  let info = {}, stats = '', notice = '', quality = 'auto', hot = [0, 0], frames = 0, dropped = 0, decodeMs = 0, fullscreen = false;
  const transfers = {};
  el.className = 'session';
  el.innerHTML = '<div id="bar"></div><div id="screen"><canvas id="cv"></canvas><img id="cursor" class="hide"><div id="overlay" class="hide"></div></div>';
  const cv = $('cv'), ctx = cv.getContext('2d'), send = m => wv.postMessage(m);
  const opts = (list, cur) => list.map(([val, text]) => `<option value="${esc(val)}" ${String(val) === String(cur) ? 'selected' : ''}>${esc(text)}</option>`).join('');
  // The live part (stats, notice, transfers) is redrawn apart, so an open list in the toolbar stays open.
  const live = () => {
    $('live').innerHTML = `<span>${esc(stats)}</span> <span>${esc(notice)}</span>
      ${Object.values(transfers).map(t => `<span>${esc(t.name)} ${Math.round(100 * t.done / Math.max(t.size, 1))}% ${esc(t.state)} ${esc(t.reason)}
        ${['sending', 'receiving'].includes(t.state) ? `<button data-do="cancel" data-id="${esc(t.id)}">✕</button>` : ''}</span>`).join(' ')}`;
  };
  build = () => {
    $('bar').innerHTML = `<b>${esc(info.device)}</b> <span class="muted">${esc(info.deviceId)} · ${esc(info.transport)} · ${esc(info.mode)}</span>
      <select id="mon">${opts((info.monitors || []).map(m => [m.index, `${m.name} ${m.width}×${m.height}`]), info.active)}</select>
      <select id="quality">${opts([['auto', T('Cilësia: auto', 'Quality: auto')], ['high', T('E lartë', 'High')], ['low', T('E ulët', 'Low')]], quality)}</select>
      <select id="clip">${opts([['both', T('Clipboard: të dy drejtimet', 'Clipboard: both ways')], ['send', T('Vetëm dërgo', 'Send only')], ['receive', T('Vetëm merr', 'Receive only')], ['off', T('Fikur', 'Off')]], info.clipboard)}</select>
      <button data-do="files" ${info.perms?.includes('files') ? '' : 'disabled'}>${T('Dërgo fajlla', 'Send files')}</button>
      <button data-do="cad" ${info.ctrlAltDel && info.perms?.includes('control') ? '' : 'disabled'}>Ctrl+Alt+Del</button>
      <button data-do="restart" ${info.perms?.includes('control') ? '' : 'disabled'}>${T('Rinis', 'Restart')}</button>
      <button data-do="keyframe">${T('Rifresko', 'Refresh')}</button><button data-do="release">${T('Lësho tastet', 'Release keys')}</button>
      <button data-do="fullscreen">${fullscreen ? T('Dil nga ekrani i plotë', 'Leave full screen') : T('Ekran i plotë', 'Full screen')}</button>
      <button data-do="end">${T('Përfundo', 'End')}</button> <span id="live"></span>`;
    live();
    $('mon').onchange = e => act(() => call('session.monitor', +e.target.value));
    $('quality').onchange = e => { quality = e.target.value; act(() => call('session.quality', quality)); };
    $('clip').onchange = e => act(() => call('session.clipboardMode', e.target.value));
  };
  Object.assign(actions, {
    files: () => call('session.sendFiles'), cad: () => call('session.ctrlAltDel'), keyframe: () => call('session.keyframe'),
    release: () => call('session.releaseAll'), end: () => call('session.end'), close: () => call('session.close'),
    restart: () => confirm(T('Të riniset kompjuteri remote?', 'Restart the remote computer?')) && call('session.restart'),
    fullscreen: () => call('session.fullscreen', !fullscreen), cancel: b => call('session.cancelTransfer', b.dataset.id),
  });
  const overlay = html => { $('overlay').innerHTML = html; $('overlay').classList.toggle('hide', !html); };
  on['session.info'] = i => { info = i; build(); };
  on['session.stats'] = s => { stats = `${s.fps} fps · ${s.kbps} kbps · ${s.width}×${s.height}`; live(); };
  on['session.notice'] = n => { notice = n || ''; live(); };
  on['session.transfer'] = t => { transfers[t.id] = t; live(); };
  on['session.fullscreen'] = f => { fullscreen = f; build(); };
  on['session.reconnecting'] = r => overlay(r ? T('Lidhja ra. Po rilidhet…', 'The connection dropped. Reconnecting…') : '');
  on['session.ended'] = m => overlay(`<div>${esc(m)}<p><button data-do="close">${T('Mbyll', 'Close')}</button></p></div>`);
  on['session.cursor'] = c => { $('cursor').src = c.img; hot = [c.hx, c.hy]; };
  on['session.cursorpos'] = p => {
    const r = cv.getBoundingClientRect(), s = $('screen').getBoundingClientRect(), k = r.width / (cv.width || 1), c = $('cursor');
    c.classList.toggle('hide', !p.visible);
    c.style.left = `${r.left - s.left + p.x * k - hot[0]}px`;
    c.style.top = `${r.top - s.top + p.y * k - hot[1]}px`;
  };
  // Each frame comes in one of the shell's shared buffers, which goes back to it once drawn.
  wv.addEventListener('sharedbufferreceived', async e => {
    const meta = typeof e.additionalData === 'string' ? JSON.parse(e.additionalData) : e.additionalData, buf = e.getBuffer();
    try {
      const t = performance.now(), bmp = await createImageBitmap(new Blob([new Uint8Array(buf, 0, meta.n).slice()]));
      if (cv.width !== bmp.width || cv.height !== bmp.height) { cv.width = bmp.width; cv.height = bmp.height; }
      ctx.drawImage(bmp, 0, 0);
      bmp.close();
      frames++;
      decodeMs += performance.now() - t;
    } catch { dropped++; }
    finally { wv.releaseBuffer?.(buf); send({ t: 'freed', slot: meta.slot }); }
  });
  setInterval(() => { send({ t: 'stats', decodeMs: frames ? decodeMs / frames : 0, fps: frames, dropped }); frames = dropped = decodeMs = 0; }, 1000);
  const at = e => { const r = cv.getBoundingClientRect(), f = v => Math.round(Math.min(1, Math.max(0, v)) * 65535); return [f((e.clientX - r.left) / r.width), f((e.clientY - r.top) / r.height)]; };
  cv.onmousemove = e => send([1, ...at(e)]);
  cv.onmousedown = cv.onmouseup = e => { e.preventDefault(); send([2, e.button, e.type === 'mousedown' ? 1 : 0, ...at(e)]); };
  cv.oncontextmenu = e => e.preventDefault();
  cv.onwheel = e => { e.preventDefault(); send([3, Math.round(-e.deltaX), Math.round(-e.deltaY)]); };
  const key = e => {
    const s = SCAN[e.code];
    if (!s || e.target.tagName === 'SELECT') return;
    e.preventDefault();
    send([4, s[0], e.type === 'keydown' ? 1 : 0, s[1] || 0]);
  };
  document.onkeydown = document.onkeyup = key;
  build();
  return call('session.getInfo');
}

Promise.all([call('getLang'), call('getTheme')]).then(([l, t]) => {
  lang = l;
  theme(t);
  return ({ prompt: promptPage, banner: bannerPage, session: sessionPage }[location.hash.replace(/^#\/?/, '')] || mainPage)();
}).catch(e => showError(e.message));
