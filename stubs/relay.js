#!/usr/bin/env node
// Stand-in for the relay server (w.php) and for the Mac app's part of it: a small working replacement that keeps
// every code's sealed snapshot, inbox letters and files under a folder, and seals and opens them as the Mac does.
//   node stubs/relay.js serve <dir> [port]                      the relay on 127.0.0.1 (default port 8080), base /pass/
//   node stubs/relay.js seal <dir> <code> <password> <snap.json>  the Mac publishes a snapshot for a code
//   node stubs/relay.js seal-file <dir> <code> <password> <id> <file>
//   node stubs/relay.js inbox <dir> <code> <password>            the Mac reads the letters sent from Windows
//   node stubs/relay.js open-file <dir> <code> <password> <id> [out]
// A code is known once its folder <dir>/codes/<code> exists; anything else under /pass/ is served from <dir>.
'use strict';
const fs = require('fs'), path = require('path'), http = require('http'), crypto = require('crypto');

const MAGIC = Buffer.from('MJDW1');
const safe = s => /^[A-Za-z0-9_-]{1,64}$/.test(s || '');
const codeDir = (dir, code) => path.join(dir, 'codes', code);

function keys(password, salt) {
  const d = crypto.pbkdf2Sync(Buffer.from(password, 'utf8'), salt, 600000, 64, 'sha256');
  return { enc: d.subarray(0, 32), mac: d.subarray(32) };
}

// the Mac keeps one salt a code, so files sealed later open with the keys Windows took from the snapshot
function saltOf(dir, code) {
  const f = path.join(codeDir(dir, code), 'snap.bin');
  return fs.existsSync(f) ? fs.readFileSync(f).subarray(5, 21) : crypto.randomBytes(16);
}

function seal(plain, password, salt) {
  const k = keys(password, salt), iv = crypto.randomBytes(16);
  const c = crypto.createCipheriv('aes-256-cbc', k.enc, iv);
  const body = Buffer.concat([MAGIC, salt, iv, c.update(plain), c.final()]);
  return Buffer.concat([body, crypto.createHmac('sha256', k.mac).update(body).digest()]);
}

function open(blob, password) {
  if (blob.length < 69 || !blob.subarray(0, 5).equals(MAGIC)) throw new Error('not a sealed blob');
  const k = keys(password, blob.subarray(5, 21)), body = blob.subarray(0, blob.length - 32);
  if (!crypto.timingSafeEqual(crypto.createHmac('sha256', k.mac).update(body).digest(), blob.subarray(blob.length - 32)))
    throw new Error('wrong password');
  const d = crypto.createDecipheriv('aes-256-cbc', k.enc, blob.subarray(21, 37));
  return Buffer.concat([d.update(blob.subarray(37, blob.length - 32)), d.final()]);
}

function serve(dir, port) {
  http.createServer((req, res) => {
    const u = new URL(req.url, 'http://relay'), code = u.searchParams.get('c'), f = u.searchParams.get('f');
    const send = (status, body, headers) => { res.writeHead(status, headers || {}); res.end(body); };
    const chunks = [];
    req.on('data', c => chunks.push(c));
    req.on('end', () => {
      if (u.pathname !== '/pass/w.php') {
        const file = path.join(dir, path.normalize(decodeURIComponent(u.pathname.replace(/^\/pass\//, ''))).replace(/^(\.\.[\/\\])+/, ''));
        if (!u.pathname.startsWith('/pass/') || file.startsWith(path.join(dir, 'codes')) || !fs.existsSync(file) || !fs.statSync(file).isFile()) return send(404, 'not found');
        return send(200, fs.readFileSync(file), { 'Content-Type': 'application/octet-stream' });
      }
      if (!safe(code) || !fs.existsSync(codeDir(dir, code))) return send(403, 'unknown code');
      const cd = codeDir(dir, code), body = Buffer.concat(chunks);
      if (f === 'snap' && req.method === 'GET') {
        const snap = path.join(cd, 'snap.bin');
        if (!fs.existsSync(snap)) return send(404, 'nothing sent yet');
        const data = fs.readFileSync(snap), etag = '"' + crypto.createHash('sha1').update(data).digest('hex') + '"';
        if (req.headers['if-none-match'] === etag) return send(304, undefined, { ETag: etag });
        return send(200, data, { ETag: etag, 'Content-Type': 'application/octet-stream' });
      }
      if (f === 'inbox' && req.method === 'POST') {
        const box = path.join(cd, 'inbox');
        fs.mkdirSync(box, { recursive: true });
        const n = fs.readdirSync(box).length + 1;
        fs.writeFileSync(path.join(box, String(n).padStart(6, '0') + '.bin'), body);
        return send(200, 'ok');
      }
      if (f === 'file') {
        const id = u.searchParams.get('id');
        if (!safe(id)) return send(400, 'bad id');
        const file = path.join(cd, 'files', id + '.bin');
        if (req.method === 'POST') { fs.mkdirSync(path.dirname(file), { recursive: true }); fs.writeFileSync(file, body); return send(200, 'ok'); }
        if (!fs.existsSync(file)) return send(404, 'no such file');
        return send(200, fs.readFileSync(file), { 'Content-Type': 'application/octet-stream' });
      }
      send(400, 'bad request');
    });
  }).listen(port, '127.0.0.1', () => console.log('relay on http://127.0.0.1:' + port + '/pass/ from ' + dir));
}

const [cmd, dir, code, password, a, b] = process.argv.slice(2);
if (cmd === 'serve') serve(dir, +(code || 8080));
else if (!dir || !safe(code) || password === undefined) { console.error('usage: see the top of ' + __filename); process.exit(2); }
else if (cmd === 'seal' || cmd === 'seal-file') {
  const out = cmd === 'seal' ? path.join(codeDir(dir, code), 'snap.bin') : path.join(codeDir(dir, code), 'files', a + '.bin');
  const blob = seal(fs.readFileSync(cmd === 'seal' ? a : b), password, saltOf(dir, code));
  fs.mkdirSync(path.dirname(out), { recursive: true });
  fs.writeFileSync(out, blob);
  console.log('sealed ' + out);
} else if (cmd === 'inbox') {
  const box = path.join(codeDir(dir, code), 'inbox');
  for (const n of fs.existsSync(box) ? fs.readdirSync(box).sort() : [])
    console.log(open(fs.readFileSync(path.join(box, n)), password).toString('utf8'));
} else if (cmd === 'open-file') {
  const plain = open(fs.readFileSync(path.join(codeDir(dir, code), 'files', a + '.bin')), password);
  if (b) fs.writeFileSync(b, plain); else process.stdout.write(plain);
} else { console.error('unknown command ' + cmd); process.exit(2); }
