// Stand-in for the shop's customer-display page (https://pos-display.example/customer-display.html): at load it tells the
// app it is ready, as the real page does, and logs each customerDisplay.render the app posts to it.
window.chrome.webview.addEventListener('message', function (e) {
  var m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
  if (!m || m.type !== 'customerDisplay.render') return;
  var o = m.order;
  console.log('render', m.mode, 'shop=' + m.shop.name, o ? 'order=' + o.orderSn + ' items=' + o.items.length +
    ' receivable=' + o.receivable + ' payState=' + o.payState + ' member=' + JSON.stringify(o.member) +
    ' payQr=' + (o.payQr ? o.payQr.content : null) : 'order=null');
});
window.chrome.webview.postMessage(JSON.stringify({ id: 'ready-' + Date.now(), method: 'customerDisplay.ready', payload: {} }));
