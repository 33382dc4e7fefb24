// Stand-in for the institution gateway, the outside program that the engine runs on Windows; it is
// not part of this repository. Usage: node gateway.js <data folder> <admin port>.
// It keeps its state in <data>/gateway-state.json and its own self-signed certificate beside it,
// answers the panel's admin API on https://127.0.0.1:<admin port>/gueast/internal/, and does each
// command's plain work. It never sets "licensed": the institution licence comes from a licensed
// computer of the institution, and a try begins behind it by writing the state file itself.
'use strict';
const fs = require('fs'), path = require('path'), https = require('https'), crypto = require('crypto'), os = require('os');
const { execFileSync } = require('child_process');

const data = process.argv[2], adminPort = Number(process.argv[3] || 4315);
const stateFile = path.join(data, 'gateway-state.json'), keyFile = path.join(data, 'gateway.key'), certFile = path.join(data, 'gateway.crt');
const maintenance = path.join(data, 'maintenance'), prepared = path.join(maintenance, 'prepared.json');
fs.mkdirSync(maintenance, { recursive: true });

const id = () => crypto.randomBytes(16).toString('hex');
const fail = message => { throw new Error(message); };
let state = Object.assign({
  localId: id(), institution: '', licensed: false, authorized: false, settings: {}, enabled: false, devices: {},
  push: { enabled: false }, media: { enabled: false, port: 44444, minPort: 44500, maxPort: 44599 },
  auto: { enabled: false, time: '02:00', keep: 7, folder: path.join(data, 'Backups'), files: [] }
}, fs.existsSync(stateFile) ? JSON.parse(fs.readFileSync(stateFile, 'utf8')) : {});
const save = () => fs.writeFileSync(stateFile, JSON.stringify(state, null, 1));

// A restore prepared before the last exit is applied now, and reported as lastRestore.
if (fs.existsSync(prepared)) {
  const payload = JSON.parse(fs.readFileSync(prepared, 'utf8'));
  fs.writeFileSync(keyFile, payload.key); fs.writeFileSync(certFile, payload.cert);
  state = Object.assign(payload.state, { lastRestore: { ok: true, at: Date.now() } });
  fs.unlinkSync(prepared);
  console.log('Yedek geri yüklendi.');
}
if (!fs.existsSync(certFile)) {
  execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', keyFile, '-out', certFile, '-days', '3650', '-subj', '/CN=' + os.hostname()], { stdio: 'ignore' });
}
const tls = () => ({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) });
save();

let closed = false, devices = null;
function body(request) {
  return new Promise((resolve, reject) => {
    const parts = [];
    request.on('data', part => parts.push(part));
    request.on('end', () => { try { resolve(JSON.parse(Buffer.concat(parts).toString('utf8') || '{}') || {}); } catch (error) { reject(error); } });
  });
}
const send = (response, value) => { response.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8' }); response.end(JSON.stringify(value)); };

function status() {
  const list = Object.values(state.devices).map(d => ({ id: d.id, name: d.name, hostname: d.hostname, state: d.state, online: Date.now() - d.seen < 120000, archived: !!d.archived }));
  const lan = Object.values(os.networkInterfaces()).flat().some(a => a.family === 'IPv4' && !a.internal);
  const auto = state.auto;
  return {
    computer: os.hostname(), institution: state.institution, localId: state.localId, licensed: !!state.licensed, authorized: !!state.authorized,
    settings: state.settings,
    gateway: { enabled: state.enabled, connected: !!devices, enrollment: { hasPassword: !!state.enrollment }, devices: list.filter(d => !d.archived), archivedDevices: list.filter(d => d.archived) },
    network: { ready: lan, error: lan ? '' : 'Yerel ağ bağdaştırıcısı bulunamadı.' },
    mobile: { push: { enabled: state.push.enabled, projectId: state.push.account ? state.push.account.project_id : '', lastError: '' } },
    media: Object.assign({ ready: state.media.enabled, error: '' }, state.media),
    maintenance: {
      closed, retired: !!state.retired, lastRestore: state.lastRestore || {},
      automaticBackup: { enabled: auto.enabled, time: auto.time, keep: auto.keep, folder: auto.folder, hasPassword: !!auto.password, running: false, lastSuccessAt: auto.lastSuccessAt || null, nextRun: auto.enabled ? auto.nextRun : '', retained: ownBackups().length, lastError: auto.lastError || '' }
    }
  };
}

// Devices post their id, name, hostname and, optionally, the enrollment password.
function device(request, response) {
  body(request).then(d => {
    if (!d.id) fail('Cihaz kimliği gerekli.');
    const known = state.devices[d.id] || (state.devices[d.id] = { id: String(d.id), state: 'pending' });
    Object.assign(known, { name: String(d.name || ''), hostname: String(d.hostname || ''), seen: Date.now() });
    if (known.state === 'pending' && state.enrollment && d.password && hash(d.password, state.enrollment.salt) === state.enrollment.hash) known.state = 'approved';
    save();
    send(response, { ok: true, state: known.state });
  }).catch(error => send(response, { ok: false, error: error.message }));
}
const hash = (password, salt) => crypto.scryptSync(String(password), salt, 32).toString('hex');
function listen() {
  return new Promise((resolve, reject) => {
    const server = https.createServer(tls(), device);
    server.once('error', reject);
    server.listen(state.settings.port, () => { devices = server; resolve(); });
  });
}
function unlisten() { if (devices) devices.close(); devices = null; }
function needLicensed() { if (!state.licensed) fail('Kurum lisansı yok. Önce kurum ağına katılın.'); }
function needAuthorized() { needLicensed(); if (!state.authorized) fail('Sunucu yetkilendirilmedi.'); }
const port = (value, low) => { const n = Number(value); return Number.isInteger(n) && n >= low && n <= 65535 ? n : null; };

// Backups: the state and the certificate, sealed with AES-256-GCM under a key derived from the
// password. The header (mode, and for a migration the target request) is authenticated too.
function seal(password, mode, target) {
  const salt = crypto.randomBytes(16), iv = crypto.randomBytes(12);
  const head = { format: 'pmgbak', version: 1, mode, target: target || '', salt: salt.toString('base64'), iv: iv.toString('base64') };
  const cipher = crypto.createCipheriv('aes-256-gcm', crypto.scryptSync(password, salt, 32), iv);
  cipher.setAAD(Buffer.from(JSON.stringify(head)));
  const payload = { state: Object.assign({}, state, { lastRestore: undefined, retired: undefined, migrationExport: undefined, moveRequest: undefined }), key: fs.readFileSync(keyFile, 'utf8'), cert: fs.readFileSync(certFile, 'utf8') };
  const sealed = Buffer.concat([cipher.update(JSON.stringify(payload)), cipher.final()]);
  return JSON.stringify(Object.assign(head, { tag: cipher.getAuthTag().toString('base64'), data: sealed.toString('base64') }));
}
function unseal(text, password) {
  try {
    const box = JSON.parse(text), head = { format: box.format, version: box.version, mode: box.mode, target: box.target, salt: box.salt, iv: box.iv };
    if (box.format !== 'pmgbak') throw new Error();
    const decipher = crypto.createDecipheriv('aes-256-gcm', crypto.scryptSync(String(password), Buffer.from(box.salt, 'base64'), 32), Buffer.from(box.iv, 'base64'));
    decipher.setAAD(Buffer.from(JSON.stringify(head)));
    decipher.setAuthTag(Buffer.from(box.tag, 'base64'));
    return { head, payload: JSON.parse(Buffer.concat([decipher.update(Buffer.from(box.data, 'base64')), decipher.final()]).toString('utf8')) };
  } catch (error) {
    fail('Yedek açılamadı: parola yanlış veya dosya bozuk.');
  }
}
function exportFile(text) {
  const file = 'export-' + id() + '.pmgbak';
  fs.writeFileSync(path.join(maintenance, file), text);
  return { file };
}
// Closes for maintenance, then exits; the engine starts the gateway again.
function closeAndExit() { closed = true; unlisten(); setTimeout(() => process.exit(0), 2000); }

function nextRun(time) {
  const [h, m] = time.split(':').map(Number), next = new Date();
  next.setHours(h, m, 0, 0);
  if (next <= new Date()) next.setDate(next.getDate() + 1);
  return next.toISOString();
}
const ownBackups = () => state.auto.files.filter(f => path.dirname(f) === state.auto.folder && fs.existsSync(f));
function automaticBackup() {
  const auto = state.auto;
  try {
    fs.mkdirSync(auto.folder, { recursive: true });
    const stamp = new Date().toISOString().replace(/\D/g, '').slice(0, 14);
    const file = path.join(auto.folder, 'JaldaBex-Otomatik-' + stamp + '-' + id().slice(0, 6) + '.pmgbak');
    fs.writeFileSync(file, seal(auto.password, 'backup'));
    auto.files = auto.files.filter(f => fs.existsSync(f)).concat(file);
    // Only this gateway's own backups in this folder are counted against keep, oldest first.
    const own = ownBackups();
    for (const old of own.slice(0, Math.max(0, own.length - auto.keep))) { fs.unlinkSync(old); auto.files.splice(auto.files.indexOf(old), 1); }
    Object.assign(auto, { lastSuccessAt: Date.now(), lastError: '' });
  } catch (error) {
    auto.lastError = 'Otomatik yedek alınamadı: ' + error.message;
  }
  auto.nextRun = nextRun(auto.time);
  save();
}
setInterval(() => { if (state.auto.enabled && state.auto.password && Date.now() >= Date.parse(state.auto.nextRun)) automaticBackup(); }, 30000);

const commands = {
  status: () => status(),
  join: d => fail(String(d.address || '').trim() ? 'Kurum lisansı alınamadı: ' + d.address + ' lisans vermedi. Lisansı yalnız kurumun lisanslı EvviTro bilgisayarı verir.' : 'Lisanslı kurum bilgisayarının IP adresini girin.'),
  request: () => {
    needLicensed();
    state.requestId = id();
    return { type: 'pmgate', requestId: state.requestId, computer: os.hostname(), institution: state.institution, localId: state.localId };
  },
  authorize: d => {
    needLicensed();
    if (!state.requestId || d.requestId !== state.requestId) fail('Yetki dosyası bu sunucunun yetki isteğine ait değil.');
    state.authorized = true;
    return status();
  },
  enable: async d => {
    needAuthorized();
    if (state.retired) fail('Bu geçit taşındı ve kalıcı olarak devre dışı.');
    const listening = port(d.port, 1024);
    if (!listening) fail('Dinleme portu geçersiz.');
    unlisten();
    state.settings = { endpoint: String(d.endpoint || ''), port: listening };
    state.enabled = false;
    await listen().catch(error => fail('Port ' + listening + ' dinlenemedi: ' + error.message));
    state.enabled = true;
    return status();
  },
  disable: () => { unlisten(); state.enabled = false; return status(); },
  export: () => {
    if (!devices) fail('Geçit çalışmıyor.');
    return { type: 'pmconn', institution: state.institution, endpoint: state.settings.endpoint, fingerprint: new crypto.X509Certificate(fs.readFileSync(certFile)).fingerprint256 };
  },
  enrollment: d => {
    needAuthorized();
    if (d.remove) delete state.enrollment;
    else if (String(d.password || '').length < 8) fail('Katılım parolası en az 8 karakter olmalı.');
    else { const salt = id(); state.enrollment = { salt, hash: hash(d.password, salt) }; }
    return status();
  },
  decide: d => {
    needAuthorized();
    const known = state.devices[d.id] || fail('Cihaz bulunamadı.');
    Object.assign(known, { state: d.approved ? 'approved' : 'revoked', archived: false });
    return status();
  },
  forget: d => {
    needAuthorized();
    const known = state.devices[d.device_id] || fail('Cihaz bulunamadı.');
    Object.assign(known, { state: 'revoked', archived: true });
    return status();
  },
  push: d => {
    if (d.credential) {
      const account = d.credentialContent || {};
      if (account.type !== 'service_account' || !account.project_id || !account.client_email || !account.private_key) fail('FCM hizmet hesabı geçersiz: type, project_id, client_email ve private_key gerekli.');
      state.push = { enabled: true, account };
    } else {
      if (d.enabled && !state.push.account) fail('Önce FCM hizmet hesabı dosyasını seçin.');
      state.push.enabled = !!d.enabled;
    }
    return status();
  },
  media: d => {
    const relay = port(d.port, 1024), min = port(d.rangeMin, 1024), max = port(d.rangeMax, 1024);
    if (!relay || !min || !max || max < min || max - min > 512) fail('Medya portları geçersiz.');
    state.media = { enabled: !!d.enabled, port: relay, minPort: min, maxPort: max };
    return status();
  },
  'backup-export': d => {
    needAuthorized();
    const password = String(d.password || '');
    if (password.length < 12 || password.length > 128) fail('Yedek parolası 12–128 karakter olmalı.');
    if (d.mode !== 'migration') { const result = exportFile(seal(password, 'backup')); closeAndExit(); return result; }
    const target = (d.target || {}).requestId || fail('Taşıma için yeni sunucunun hedef isteği gerekli.');
    const result = exportFile(seal(password, 'migration', target));
    unlisten();
    Object.assign(state, { retired: true, enabled: false, migrationExport: result.file });
    return result;
  },
  'backup-prepare': d => {
    const file = String(d.fileName || '');
    if (path.basename(file) !== file || !fs.existsSync(path.join(maintenance, file))) fail('Geri yüklenecek dosya bulunamadı.');
    const { head, payload } = unseal(fs.readFileSync(path.join(maintenance, file), 'utf8'), d.password);
    if (head.mode === 'migration' && head.target !== (state.moveRequest || {}).requestId) fail('Bu taşıma yedeği başka bir hedef sunucu için hazırlanmış.');
    fs.writeFileSync(prepared, JSON.stringify(payload));
    closeAndExit();
    return { prepared: true };
  },
  'backup-download': () => {
    if (!state.retired || !state.migrationExport) fail('Hazır taşıma yedeği yok.');
    return exportFile(fs.readFileSync(path.join(maintenance, state.migrationExport), 'utf8'));
  },
  'backup-request': () => {
    if (state.licensed) fail('Hedef isteği yalnız kuruma katılmamış yeni sunucuda kaydedilir.');
    state.moveRequest = { type: 'pmgmove', requestId: id(), computer: os.hostname() };
    return state.moveRequest;
  },
  'backup-auto-config': d => {
    needAuthorized();
    const password = String(d.password || ''), keep = Number(d.keep_count), time = String(d.time || '');
    if (password && (password.length < 12 || password.length > 128)) fail('Yeni yedek parolası en az 12 karakter olmalı.');
    if (d.enabled && !password && !state.auto.password) fail('Otomatik yedek için bir parola girin.');
    if (!/^([01]\d|2[0-3]):[0-5]\d$/.test(time) || !Number.isInteger(keep) || keep < 1 || !d.folder) fail('Otomatik yedek ayarları geçersiz.');
    Object.assign(state.auto, { enabled: !!d.enabled, time, keep, folder: String(d.folder), nextRun: nextRun(time) }, password ? { password } : {});
    return status();
  },
  'backup-auto-run': () => {
    if (!state.auto.enabled || !state.auto.password) fail('Otomatik yedek açık değil veya parolası yok.');
    automaticBackup();
    if (state.auto.lastError) fail(state.auto.lastError);
    return status();
  }
};

https.createServer(tls(), (request, response) => {
  const name = request.url.replace(/^\/gueast\/internal\//, '');
  if (request.method === 'GET' && name === 'state') return send(response, { closed });
  if (request.method !== 'POST' || !Object.hasOwn(commands, name)) { response.writeHead(404); return response.end(); }
  body(request).then(d => commands[name](d)).then(result => { save(); send(response, { ok: true, result }); }, error => send(response, { ok: false, error: error.message }));
}).listen(adminPort, '127.0.0.1', () => console.log('Geçit yönetim adresi https://127.0.0.1:' + adminPort + '/ üzerinde dinliyor.'));
if (state.enabled) listen().then(() => console.log('Cihaz portu ' + state.settings.port + ' dinleniyor.'), error => console.log('Cihaz portu dinlenemedi: ' + error.message));
// The engine keeps standard input open while it lives.
process.stdin.on('end', () => process.exit(0));
process.stdin.resume();
