// Stand-in for the Pelnevio server that commands the SolneNix helper over its sealed websocket link.
// Listens on 127.0.0.1 only, path /desk/link. Checks the bearer token, holds each new link key until
// its code is typed on standard input, answers seal_hello (v2, or v1 with --seal 1) with Node's own
// X25519, HKDF-SHA-256 and AES-256-GCM, sends each JSON line typed on standard input as a sealed
// (and, when large, chunked) request, and prints each answer, writing png_b64/b64 fields to files.
//
//   node server.js --port 8765 --token T1 [--seal 1] [--out DIR]
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const { WebSocketServer } = require('ws');

const args = {};
for (let i = 2; i < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, '')] = process.argv[i + 1];
const port = Number(args.port || 8765), token = args.token, sealVersion = args.seal === '1' ? 1 : 2;
const outDir = args.out || '.';
if (!token) { console.error('usage: node server.js --port 8765 --token T [--seal 1] [--out DIR]'); process.exit(2); }
fs.mkdirSync(outDir, { recursive: true });

const C2S = 1, S2C = 2;
const PIECE = 900 * 1024, MAX_PIECES = 16, MAX_TOTAL = 12 * 1024 * 1024;   // as Chunk.cs
const registered = new Set();   // base64 link keys confirmed on standard input (memory only)
const waiting = new Set();      // links held until their code is confirmed
let current = null;             // the open link requests go to (the newest)
let nextId = 1;

// ---------- the sealing protocol, server half ----------
const info = (dir, v) => `pelnevio-desk/1 seal v${v} ${dir === C2S ? 'helper->server' : 'server->helper'}`;
const aad = (dir, dev, c, v) => Buffer.from(`pelnevio-desk/1|seal-v${v}|${dir === C2S ? 'c2s' : 's2c'}|${dev}|${c}`, 'utf8');
const hkdf = (ikm, salt, inf) => Buffer.from(crypto.hkdfSync('sha256', ikm, salt, inf, 32));
function nonce(dir, c) { const n = Buffer.alloc(12); n[0] = dir; n.writeBigUInt64BE(BigInt(c), 4); return n; }
function linkCode(key) {
  const s = String(crypto.createHash('sha256').update(key).digest().readUInt32LE(0) % 1000000).padStart(6, '0');
  return s.slice(0, 3) + ' ' + s.slice(3);
}
const rawPublic = (k) => Buffer.from(k.export({ format: 'jwk' }).x, 'base64url');
const publicFromRaw = (raw) => crypto.createPublicKey({ key: { kty: 'OKP', crv: 'X25519', x: raw.toString('base64url') }, format: 'jwk' });

// ---------- chunks, as Chunk.Split and ChunkReassembler ----------
function split(text) {
  if (text.length <= PIECE) return [text];
  const n = Math.ceil(text.length / PIECE);
  if (n > MAX_PIECES || text.length > MAX_TOTAL) throw new Error('frame too large even in chunks');
  const id = crypto.randomBytes(8).toString('hex');
  return Array.from({ length: n }, (_, i) => JSON.stringify({ type: 'chunk', id, i, n, d: text.slice(i * PIECE, (i + 1) * PIECE) }));
}
function reassembler() {
  let id = null, n = 0, got = 0, parts = [], length = 0;
  return (text) => {
    let m = null;
    try { m = JSON.parse(text); } catch { }
    if (!m || typeof m !== 'object' || Array.isArray(m) || m.type !== 'chunk') {
      if (id !== null) throw new Error('a frame arrived in the middle of a chunked one');
      return text;
    }
    if (typeof m.id !== 'string' || !Number.isInteger(m.i) || !Number.isInteger(m.n) || typeof m.d !== 'string'
        || m.n < 2 || m.n > MAX_PIECES) throw new Error('bad chunk');
    if (id === null) {
      if (m.i !== 0) throw new Error('a chunked frame must start at piece 0');
      id = m.id; n = m.n; parts = []; length = 0; got = 0;
    }
    if (m.id !== id || m.n !== n || m.i !== got) throw new Error('chunk out of order');
    parts.push(m.d); length += m.d.length;
    if (length > MAX_TOTAL) throw new Error('chunked frame too large');
    if (++got < n) return null;
    id = null;
    return parts.join('');
  };
}

// ---------- one link ----------
function sendSealed(L, frame) {
  const c = ++L.sent;
  const cipher = crypto.createCipheriv('aes-256-gcm', L.sendKey, nonce(S2C, c));
  cipher.setAAD(aad(S2C, L.device, c, L.version));
  const d = Buffer.concat([cipher.update(JSON.stringify(frame), 'utf8'), cipher.final(), cipher.getAuthTag()]);
  for (const piece of split(JSON.stringify({ type: 'sealed', c, d: d.toString('base64') }))) L.ws.send(piece);
}

function openSealed(L, m) {
  if (m.type !== 'sealed') throw new Error('plaintext frame on a sealed link');
  if (!Number.isInteger(m.c) || m.c !== L.received + 1) throw new Error('replayed, dropped or reordered frame');
  if (typeof m.d !== 'string') throw new Error('no frame body');
  const d = Buffer.from(m.d, 'base64');
  if (d.length < 16) throw new Error('frame too short');
  const decipher = crypto.createDecipheriv('aes-256-gcm', L.recvKey, nonce(C2S, m.c));
  decipher.setAAD(aad(C2S, L.device, m.c, L.version));
  decipher.setAuthTag(d.subarray(d.length - 16));
  const plain = Buffer.concat([decipher.update(d.subarray(0, d.length - 16)), decipher.final()]);
  L.received = m.c;
  const frame = JSON.parse(plain.toString('utf8'));
  if (!frame || typeof frame !== 'object' || Array.isArray(frame)) throw new Error('frame is not an object');
  return frame;
}

// Answers seal_hello once the key is registered and the helper's seal_hello is in.
function tryOpen(L) {
  if (L.isOpen || !L.sealHello || !registered.has(L.key.toString('base64'))) return;
  const h = L.sealHello, helperSalt = Buffer.from(String(h.salt || ''), 'base64'), serverSalt = crypto.randomBytes(16);
  if (helperSalt.length !== 16) throw new Error('bad salt');
  let reply, ikm, salt;
  if (sealVersion === 2) {
    const helperEpk = Buffer.from(String(h.epk || ''), 'base64');
    if (helperEpk.length !== 32) throw new Error('bad ephemeral key');
    const { publicKey, privateKey } = crypto.generateKeyPairSync('x25519');
    const serverEpk = rawPublic(publicKey);
    const shared = crypto.diffieHellman({ privateKey, publicKey: publicFromRaw(helperEpk) });
    ikm = Buffer.concat([L.key, shared]);
    salt = Buffer.concat([helperSalt, serverSalt, helperEpk, serverEpk]);
    reply = { type: 'seal_hello', v: 2, salt: serverSalt.toString('base64'), epk: serverEpk.toString('base64') };
  } else {
    ikm = L.key;
    salt = Buffer.concat([helperSalt, serverSalt]);
    reply = { type: 'seal_hello', v: 1, salt: serverSalt.toString('base64') };
  }
  L.version = sealVersion;
  L.recvKey = hkdf(ikm, salt, info(C2S, sealVersion));   // helper->server
  L.sendKey = hkdf(ikm, salt, info(S2C, sealVersion));   // server->helper
  L.ws.send(JSON.stringify(reply));
  L.isOpen = true;
  waiting.delete(L);
  current = L;
  console.log(`link open: device ${L.device}, seal v${sealVersion}`);
}

function refuse(L, why) {
  console.log(`refused (4426): ${why}`);
  L.ws.close(4426, 'refused');
}

// Writes every png_b64 / b64 field (at any depth) to a file in outDir and puts the file's path in its place.
function saveFiles(v, id, used) {
  if (Array.isArray(v)) { v.forEach((x) => saveFiles(x, id, used)); return; }
  if (!v || typeof v !== 'object') return;
  for (const k of Object.keys(v)) {
    if ((k === 'png_b64' || k === 'b64') && typeof v[k] === 'string') {
      let name = k === 'png_b64' ? `${id}.png` : path.basename(String(v.name || ''));
      if (!name || name === '.' || name === '..') name = `${id}.bin`;
      const ext = path.extname(name), stem = name.slice(0, name.length - ext.length);
      for (let i = 2; used.has(name); i++) name = `${stem}-${i}${ext}`;
      used.add(name);
      const file = path.join(outDir, name);
      fs.writeFileSync(file, Buffer.from(v[k], 'base64'));
      v[k] = file;
    } else saveFiles(v[k], id, used);
  }
}

function onFrame(L, text) {
  if (L.isOpen) {
    const frame = openSealed(L, JSON.parse(text));
    saveFiles(frame, typeof frame.id === 'string' ? frame.id : 'frame', new Set());
    console.log(JSON.stringify(frame));
    return;
  }
  const m = JSON.parse(text);
  if (m.type === 'hello' && !L.key) {
    const key = Buffer.from(typeof m.key === 'string' ? m.key : '', 'base64');
    if (key.length !== 32) return refuse(L, `no link key from ${m.device}`);
    L.key = key;
    L.device = String(m.device ?? '');
    if (!registered.has(key.toString('base64'))) {
      L.code = linkCode(key);
      waiting.add(L);
      console.log(`code ${L.code} for new device ${L.device}: type it here to confirm`);
    }
  } else if (m.type === 'seal_hello' && L.key && !L.sealHello) {
    L.sealHello = m;
    tryOpen(L);
  } else throw new Error(`unexpected ${m.type} frame before the link is open`);
}

const wss = new WebSocketServer({ host: '127.0.0.1', port, path: '/desk/link', maxPayload: 64 * 1024 * 1024 });
wss.on('listening', () => console.log(`listening on ws://127.0.0.1:${port}/desk/link (seal v${sealVersion})`));
wss.on('connection', (ws, req) => {
  const L = { ws, feed: reassembler(), key: null, device: '?', sealHello: null, isOpen: false, sent: 0, received: 0 };
  ws.on('close', (code) => {
    waiting.delete(L);
    if (current === L) current = null;
    console.log(`link closed: device ${L.device}, code ${code}`);
  });
  if (req.headers.authorization !== `Bearer ${token}`) return refuse(L, 'wrong token');
  ws.on('message', (data, isBinary) => {
    if (isBinary || ws.readyState !== ws.OPEN) return;
    try {
      const text = L.feed(data.toString('utf8'));
      if (text !== null) onFrame(L, text);
    } catch (e) {
      console.log(`link error: ${e.message}`);
      ws.close(1002, 'protocol error');
    }
  });
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const digits = line.replace(/\s/g, '');
  if (/^\d{6}$/.test(digits)) {
    const links = [...waiting].filter((L) => L.code.replace(' ', '') === digits);
    if (!links.length) { console.log(`no link waits for code ${digits}`); return; }
    for (const L of links) {
      registered.add(L.key.toString('base64'));
      try { tryOpen(L); } catch (e) { console.log(`link error: ${e.message}`); L.ws.close(1002, 'protocol error'); }
    }
    return;
  }
  let m;
  try { m = JSON.parse(line); } catch { return; }
  if (!m || typeof m !== 'object' || Array.isArray(m)) return;
  if (!current) { console.log('no open link: request dropped'); return; }
  if (m.type !== 'status') m.id = `r${nextId++}`;
  try {
    sendSealed(current, m);
    console.log(`sent ${m.id || m.type}`);
  } catch (e) { console.log(`not sent: ${e.message}`); }
});
