/*
 * Stand-in for a BOCA/FGL ticket printer (and a raw ESC/POS network printer), which is a device
 * not present here. Listens on 127.0.0.1:--port, writes everything it receives to
 * <--out>/received-<n>.bin (one file per connection) and answers the FGL status request <S1>:
 * 0x11 (ready) when idle, 0x06 (ticket ack) once a page (raster commands ended by a form feed)
 * has been taken. --paper-out N / --jam N make the first N replies after a page report out of
 * paper (0x10) or paper jam (0x18) before the ack; --silent takes data and never answers.
 *
 *   node printer.js [--port 9100] [--out printed] [--paper-out 2] [--jam 2] [--silent]
 */
const fs = require('fs');
const net = require('net');
const path = require('path');

const args = {};
for (let i = 2; i < process.argv.length; i++) {
  const key = process.argv[i].replace(/^--/, '');
  const next = process.argv[i + 1];
  args[key] = next === undefined || next.startsWith('--') ? true : (i++, next);
}
const out = path.resolve(args.out || 'printed');
fs.mkdirSync(out, { recursive: true });
const log = (...parts) => console.log(new Date().toISOString(), ...parts);
let faults = [];
if (args['paper-out']) faults.push(...Array(Number(args['paper-out'])).fill(0x10));
if (args.jam) faults.push(...Array(Number(args.jam)).fill(0x18));
let connections = 0;

net.createServer((socket) => {
  const id = ++connections;
  const file = path.join(out, `received-${id}.bin`);
  fs.writeFileSync(file, '');
  let pending = Buffer.alloc(0);
  let pageTaken = false;
  let pages = 0;
  let bytes = 0;
  log('connection', id, 'from', socket.remoteAddress);

  const reply = () => {
    if (args.silent) return;
    if (!pageTaken) return socket.write(Buffer.from([0x11]));
    // A fault reply carries the fault and busy, so the client polls again.
    if (faults.length) return socket.write(Buffer.from([faults.shift(), 0x13]));
    pageTaken = false;
    socket.write(Buffer.from([0x06, 0x11]));
  };

  socket.on('data', (chunk) => {
    fs.appendFileSync(file, chunk);
    bytes += chunk.length;
    pending = Buffer.concat([pending, chunk]);
    // FGL commands are <...>; <Gn> is followed by n raster bytes; a form feed ends the page.
    while (pending.length) {
      if (pending[0] === 0x3c) {
        const end = pending.indexOf(0x3e);
        if (end < 0) break;
        const command = pending.subarray(1, end).toString('latin1');
        const raster = /^G(\d+)$/.exec(command);
        const length = end + 1 + (raster ? Number(raster[1]) : 0);
        if (pending.length < length) break;
        pending = pending.subarray(length);
        if (command === 'S1') reply();
      } else {
        if (pending[0] === 0x0c) {
          pages++;
          pageTaken = true;
          log(`page ${pages} taken on connection ${id}`);
          reply();
        }
        pending = pending.subarray(1);
      }
    }
  });
  socket.on('error', () => {});
  socket.on('close', () => log(`connection closed: ${pages} page(s), ${bytes} bytes in ${file}`));
}).listen(Number(args.port || 9100), '127.0.0.1', () => log('printer listening on 127.0.0.1:' + (args.port || 9100)));
