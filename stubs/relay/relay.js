// Stand-in for the maker's relay server: register, connect (pair and forward with "from"),
// forward everything else to the pair, "peer-left" on close, an error for an unknown ID.
const { WebSocketServer } = require('ws');
const port = Number(process.env.PORT || 8765), byId = new Map();
const wss = new WebSocketServer({ host: '127.0.0.1', port, maxPayload: 64 << 20 });
const send = (ws, m) => { if (ws && ws.readyState === 1) ws.send(typeof m === 'string' ? m : JSON.stringify(m)); };
wss.on('connection', ws => {
  ws.on('message', data => {
    const text = data.toString();
    let m; try { m = JSON.parse(text); } catch { return; }
    if (m.type === 'register') { ws.id = String(m.id); byId.set(ws.id, ws); return; }
    if (m.type === 'connect') {
      const to = byId.get(String(m.to));
      if (!to || to === ws) return send(ws, { type: 'error', error: 'Bu ID şu anda bağlı değil.' });
      ws.peer = to; to.peer = ws; return send(to, { ...m, from: ws.id });
    }
    send(ws.peer, text);
  });
  ws.on('close', () => {
    if (byId.get(ws.id) === ws) byId.delete(ws.id);
    if (ws.peer && ws.peer.peer === ws) { ws.peer.peer = null; send(ws.peer, { type: 'peer-left' }); }
  });
});
console.log('relay ws://127.0.0.1:' + port);
