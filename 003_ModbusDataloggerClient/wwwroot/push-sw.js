// Service worker for alarm push notifications: { title, body, priority, url, tag } from the server.
self.addEventListener('push', e => {
  let d = {};
  try { d = e.data ? e.data.json() : {}; } catch { d = { body: e.data?.text() }; }
  e.waitUntil(self.registration.showNotification(d.title || 'SENTRIQ', {
    body: d.body || '', tag: d.tag || undefined, data: { url: d.url || '/alarms' }, requireInteraction: d.priority === 'Critical',
  }));
});
self.addEventListener('notificationclick', e => {
  e.notification.close();
  const url = new URL(e.notification.data?.url || '/alarms', self.location.origin).href;
  e.waitUntil(clients.matchAll({ type: 'window', includeUncontrolled: true }).then(list => {
    const open = list.find(c => c.url.startsWith(self.location.origin));
    return open ? open.navigate(url).then(c => c?.focus()) : clients.openWindow(url);
  }));
});
