// Web Push for this browser (AccountSecurity): the service worker /push-sw.js shows the server's pushes.
const b64url = buf => btoa(String.fromCharCode(...new Uint8Array(buf))).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
const fromB64url = s => Uint8Array.from(atob(s.replace(/-/g, '+').replace(/_/g, '/') + '='.repeat((4 - s.length % 4) % 4)), c => c.charCodeAt(0));
const current = async () => (await (await navigator.serviceWorker.getRegistration('/'))?.pushManager.getSubscription()) ?? null;

export const supported = () => window.isSecureContext && 'serviceWorker' in navigator && 'PushManager' in window;

export async function endpoint() { return (await current())?.endpoint ?? null; }

export async function subscribe(publicKey) {
  if (await Notification.requestPermission() !== 'granted') throw new Error('Notifications are blocked for this site in the browser.');
  await navigator.serviceWorker.register('/push-sw.js', { scope: '/' });
  const reg = await navigator.serviceWorker.ready;
  const sub = await reg.pushManager.subscribe({ userVisibleOnly: true, applicationServerKey: fromB64url(publicKey) });
  return { endpoint: sub.endpoint, p256dh: b64url(sub.getKey('p256dh')), auth: b64url(sub.getKey('auth')) };
}

export async function unsubscribe() {
  const sub = await current();
  if (!sub) return null;
  await sub.unsubscribe();
  return sub.endpoint;
}
