// Relays a request posted by the parent page to this server, and posts the answer back.
// The message is { id, method, url, headers, body }; the answer is { id, status, headers, body }.
window.addEventListener('message', function (event) {
    var message = event.data;
    var xhr = new XMLHttpRequest();
    xhr.open(message.method || 'GET', message.url, true);
    for (var name in message.headers || {}) {
        xhr.setRequestHeader(name, message.headers[name]);
    }
    xhr.onreadystatechange = function () {
        if (xhr.readyState !== 4)
            return;
        event.source.postMessage({
            id: message.id,
            status: xhr.status,
            headers: xhr.getAllResponseHeaders(),
            body: xhr.responseText
        }, event.origin);
    };
    xhr.send(message.body === undefined ? null : message.body);
}, false);
