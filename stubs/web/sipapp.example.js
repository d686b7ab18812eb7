// Stand-in for the shop's web app (https://sipapp.example), run in Jint by the WebView2 stand-in: logs each message the
// host posts to it (print status notifications). The console drives the bridge: window.__mauiBridge.invoke(...).
window.chrome.webview.addEventListener('message', function (e) { console.log('host message:', e.data); });
