// Service worker for Web Push: shows the server's notification ({ title, body, priority, url, tag }) and opens its page on click.
self.addEventListener('push', e => {
  const d = e.data ? e.data.json() : {};
  e.waitUntil(self.registration.showNotification(d.title || 'SENTRIQ', {
    body: d.body || '', tag: d.tag, data: d.url || '/', requireInteraction: d.priority === 'Critical'
  }));
});
self.addEventListener('notificationclick', e => {
  e.notification.close();
  e.waitUntil(self.clients.openWindow(e.notification.data));
});
