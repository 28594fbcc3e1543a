/*
 * Stand-in for the BrineRex print server, which commands this client and can't be had here.
 * A plain socket.io 4 server (MessagePack parser, path /socket) over HTTPS on loopback, with a
 * self-signed certificate for --host made by openssl at its start (trust it for the run only:
 * SSL_CERT_FILE=<dir>/cert.pem). The client reaches the host name through the HTTP proxy that
 * this process also runs on 127.0.0.1:--proxy-port (HTTPS_PROXY=http://127.0.0.1:<port>); the
 * same port takes control requests (GET /print?...) that send a print job to the client.
 * It joins the client into the rooms it asks for, serves the PDF given with --pdf from the same
 * origin, sends one print job to the first printer the client reports (or --printer) and prints
 * every event the client sends back and every registration and log upload it receives; it keeps
 * the last settings backup each device posts and gives it back on GET. When the device joins its
 * own room it is asked for its info; the first job follows its info_response or info_changed.
 * Control requests /info ask again, /restore sends restore_backup with the device's last backup or
 * the file given by ?file=. The same site is also the update site the client names (its host name
 * is on the certificate and tunnelled too) and serves the version file with --latest.
 *
 *   node server.js --pdf ticket.pdf [--host local.printhub.example] [--proxy-port 8089]
 *                  [--dir run] [--printer uid] [--no-auto] [--latest 1.0.1.0]
 */
const fs = require('fs');
const path = require('path');
const http = require('http');
const net = require('net');
const https = require('https');
const crypto = require('crypto');
const { execFileSync } = require('child_process');
const { Server } = require('socket.io');
const msgpackParser = require('socket.io-msgpack-parser');

const args = {};
for (let i = 2; i < process.argv.length; i++) {
  const key = process.argv[i].replace(/^--/, '');
  const next = process.argv[i + 1];
  args[key] = next === undefined || next.startsWith('--') ? true : (i++, next);
}
const host = args.host || 'local.printhub.example';
const updateHost = 'updates.example';
const latest = args.latest || '1.0.1.0';
const dir = path.resolve(args.dir || 'run');
const pdf = args.pdf && path.resolve(args.pdf);
const log = (...parts) => console.log(new Date().toISOString(), ...parts);

fs.mkdirSync(dir, { recursive: true });
const keyFile = path.join(dir, 'key.pem');
const certFile = path.join(dir, 'cert.pem');
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1',
  '-keyout', keyFile, '-out', certFile, '-subj', `/CN=${host}`,
  '-addext', `subjectAltName=DNS:${host},DNS:${updateHost}`], { stdio: 'ignore' });

const readBody = (req) => new Promise((resolve) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', () => resolve(Buffer.concat(chunks).toString()));
});

const backups = new Map();
const site = https.createServer({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) },
  async (req, res) => {
    const url = new URL(req.url, `https://${host}`);
    if (req.headers.host?.split(':')[0] === updateHost) {
      const found = url.pathname === '/fileadmin/download/print_app/windows/BrineRex_current_x64.version';
      log('update check', url.pathname, found ? latest : 'not found');
      res.writeHead(found ? 200 : 404, { 'Content-Type': 'text/plain' });
      return res.end(found ? latest : '');
    }
    if (req.method === 'GET' && url.pathname.startsWith('/files/') && pdf) {
      log('file download', url.pathname);
      res.writeHead(200, { 'Content-Type': 'application/pdf' });
      return fs.createReadStream(pdf).pipe(res);
    }
    const route = url.pathname.match(/^\/printapp\/([^/]+)\/(register|logs|settings)$/);
    if (route && route[2] === 'settings' && req.method === 'GET' && backups.has(route[1])) {
      log(`settings to ${route[1]}`);
      res.writeHead(200, { 'Content-Type': 'application/json' });
      return res.end(backups.get(route[1]));
    }
    if (route && req.method === 'POST') {
      const body = await readBody(req);
      if (route[2] === 'logs') {
        const entries = JSON.parse(body || '[]');
        log(`log upload from ${route[1]}: ${entries.length} entries`);
        for (const e of entries) log('  log', JSON.stringify(e));
      } else {
        if (route[2] === 'settings') backups.set(route[1], body);
        log(`${route[2]} from ${route[1]}: ${body}`);
      }
      res.writeHead(200, { 'Content-Type': 'application/json' });
      return res.end('{}');
    }
    log('not found', req.method, req.url);
    res.writeHead(404);
    res.end();
  });

const io = new Server(site, { path: '/socket', parser: msgpackParser });
let deviceUid = null;
let jobSent = !!args['no-auto'];

function askInfo() {
  if (!deviceUid) return false;
  log('send info');
  io.to(deviceUid).emit('server_message', 'info', 'standin-server');
  return true;
}

function sendRestore(query) {
  const backup = query.file ? fs.existsSync(query.file) && fs.readFileSync(query.file, 'utf8') : backups.get(deviceUid);
  if (!deviceUid || !backup) return false;
  log('send restore_backup', query.file || 'last posted backup');
  io.to(deviceUid).emit('server_message', 'restore_backup', { sender_uid: 'standin-server', backup_json: backup });
  return true;
}

function sendPrintJob(query) {
  if (!deviceUid) return null;
  const file = query.file || `https://${host}/files/${encodeURIComponent(path.basename(pdf || 'none.pdf'))}`;
  const job = {
    sender_uid: 'standin-server',
    receiver_uid: deviceUid,
    printer_uid: query.printer,
    file,
    file_name: query.file_name || path.basename(file),
    idempotency_token: query.token || crypto.randomUUID(),
    options: {
      page_progress: true,
      monochrome_aa: 'auto',
      resize_mode: 'stretch',
      page_order_uid: query.order || null,
      page_index: Number(query.page_index || 0),
      page_count: Number(query.page_count || 0),
      page_order_abort_print: false,
      page_order_abort_on_error: query.abort_on_error === 'true',
      dual_side_print: false,
    },
  };
  log('send print', JSON.stringify(job));
  io.to(deviceUid).emit('server_message', 'print', job);
  return job;
}

io.on('connection', (socket) => {
  log('client connected', socket.id);
  const rooms = [];
  socket.on('connect_instance', (room) => {
    socket.join(room);
    rooms.push(room);
    log('connect_instance', room);
    // The client joins its print room first and its device uid second.
    if (rooms.length !== 2) return;
    deviceUid = rooms[1];
    askInfo();
  });
  socket.on('push_instance', (target, event, payload) => {
    log('push_instance', target, event, JSON.stringify(payload));
    if (!['info_changed', 'info_response'].includes(event) || jobSent || !payload) return;
    const printer = args.printer || (payload.printer || [])[0]?.printer_uid;
    if (!printer) return log('no printer reported, no print job sent');
    jobSent = true;
    sendPrintJob({ printer });
  });
  socket.on('disconnect', (reason) => log('client disconnected', reason));
});

site.listen(0, '127.0.0.1', () => {
  const sitePort = site.address().port;
  const proxy = http.createServer((req, res) => {
    const url = new URL(req.url, 'http://control');
    if (url.pathname === '/print') {
      const job = sendPrintJob(Object.fromEntries(url.searchParams));
      res.writeHead(job ? 200 : 409, { 'Content-Type': 'application/json' });
      return res.end(JSON.stringify(job || { error: 'no client connected' }));
    }
    const control = { '/info': askInfo, '/restore': sendRestore }[url.pathname];
    if (control) {
      const sent = control(Object.fromEntries(url.searchParams));
      res.writeHead(sent ? 200 : 409, { 'Content-Type': 'application/json' });
      return res.end(JSON.stringify(sent ? { sent: url.pathname.slice(1) } : { error: 'no client connected or no backup' }));
    }
    res.writeHead(404);
    res.end();
  });
  // CONNECT to either host name is tunnelled into the HTTPS site; no other host is reachable.
  proxy.on('connect', (req, socket, head) => {
    if (![host, updateHost].includes(req.url.split(':')[0])) {
      socket.end('HTTP/1.1 403 Forbidden\r\n\r\n');
      return;
    }
    const upstream = net.connect(sitePort, '127.0.0.1', () => {
      socket.write('HTTP/1.1 200 Connection Established\r\n\r\n');
      if (head.length) upstream.write(head);
      upstream.pipe(socket);
      socket.pipe(upstream);
    });
    upstream.on('error', () => socket.destroy());
    socket.on('error', () => upstream.destroy());
  });
  proxy.listen(Number(args['proxy-port'] || 8089), '127.0.0.1', () => {
    log(`server: https://${host} (via proxy http://127.0.0.1:${proxy.address().port}), cert ${certFile}`);
  });
});
