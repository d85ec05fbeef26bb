// Stand-in for the chat portal server: the dashboard page and its socket.io events.
const fs = require('fs');
const http = require('http');
const { Server } = require('socket.io');

const dashboard = `<!DOCTYPE html>
<html><body style="font-family: sans-serif"><h1>Dashboard</h1><p id="ryb-chat-id">Unread messages:</p><ul id="unread"></ul>
<script src="/socket.io/socket.io.js"></script>
<script>
var socket = io({ transports: ['websocket'] });
socket.on('have-a-message', function (event) {
  var openChat = document.getElementById('ryb-chat-id');
  if (event.action == 'opened') {
    openChat.setAttribute('data-id', event.chatId);
    document.querySelectorAll('.ryb-new-msg[data-chat="' + event.chatId + '"]').forEach(function (m) { m.remove(); });
  }
  if (event.action == 'new-message' && event.newMessage.chatId != openChat.getAttribute('data-id')) {
    var item = document.createElement('li');
    item.className = 'ryb-new-msg';
    item.setAttribute('data-chat', event.newMessage.chatId);
    item.textContent = event.name + ': ' + event.newMessage.message;
    document.getElementById('unread').appendChild(item);
  }
});
</script></body></html>`;

const events = {
  '/message': (b) => ({ action: 'new-message', sendNotification: b.sendNotification !== false, name: b.name, image: b.image,
    pageLink: '/dashboard/index?chat=' + b.chatId, newMessage: { message: b.message, chatId: b.chatId } }),
  '/call': (b) => ({ action: 'new-call', sendNotification: true, name: b.name, image: b.image, chatId: b.chatId, hasVideo: b.hasVideo }),
  '/open': (b) => ({ action: 'opened', chatId: b.chatId })
};

const server = http.createServer((req, res) => {
  if (req.method == 'GET' && req.url == '/dashboard/index') {
    res.setHeader('Content-Type', 'text/html');
    res.end(dashboard);
  } else if (req.method == 'GET' && req.url == '/avatar.png') {
    res.setHeader('Content-Type', 'image/png');
    res.end(fs.readFileSync(__dirname + '/avatar.png'));
  } else if (req.method == 'POST' && events[req.url]) {
    let body = '';
    req.on('data', (chunk) => body += chunk);
    req.on('end', () => {
      io.emit('have-a-message', events[req.url](JSON.parse(body)));
      res.end('sent\n');
    });
  } else {
    res.statusCode = 404;
    res.end();
  }
});
const io = new Server(server);
const port = process.env.PORT || 8090;
server.listen(port, '127.0.0.1', () => console.log('Portal stand-in on http://127.0.0.1:' + port + '/dashboard/index'));
