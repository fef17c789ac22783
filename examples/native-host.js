#!/usr/bin/env node
// The browser's part of native messaging: starts the host as Chrome does, sends each message given as an argument,
// framed as Chrome frames it (4-byte little-endian length + UTF-8 JSON), and prints each reply.
//   node examples/native-host.js <path to PrileNix.exe> '<json>' ['<json>' …]
'use strict';
const { spawn } = require('child_process');
const [exe, ...msgs] = process.argv.slice(2);
const EXT_ID = 'pdpjdiniidnijgflcgkcoidngdhmpkhg'; // Setup.ExtId
const host = spawn('mono', [exe, `chrome-extension://${EXT_ID}/`], { stdio: ['pipe', 'pipe', 'inherit'] });
let buf = Buffer.alloc(0), left = msgs.length;
host.stdout.on('data', d => {
  buf = Buffer.concat([buf, d]);
  while (buf.length >= 4 && buf.length >= 4 + buf.readUInt32LE(0)) {
    const n = buf.readUInt32LE(0);
    console.log(buf.subarray(4, 4 + n).toString('utf8'));
    buf = buf.subarray(4 + n);
    if (--left === 0) host.stdin.end();
  }
});
for (const m of msgs) {
  const body = Buffer.from(JSON.stringify(JSON.parse(m)), 'utf8'), len = Buffer.alloc(4);
  len.writeUInt32LE(body.length);
  host.stdin.write(Buffer.concat([len, body]));
}
if (!msgs.length) host.stdin.end();
host.on('exit', code => process.exit(code || 0));
