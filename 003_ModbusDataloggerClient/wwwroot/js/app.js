// Page-wide helpers the components call through IJSRuntime, and ChartInterop: plain canvas charts.
window.torroriaDownload = (fileName, mime, base64) => {
  const bin = atob(base64 || '');
  const bytes = new Uint8Array(bin.length);
  for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
  const url = URL.createObjectURL(new Blob([bytes], { type: mime || 'application/octet-stream' }));
  const a = document.createElement('a');
  a.href = url; a.download = fileName || 'download';
  document.body.appendChild(a); a.click(); a.remove();
  setTimeout(() => URL.revokeObjectURL(url), 1000);
};
window.torroriaViewport = () => [window.innerWidth, window.innerHeight];
window.torroriaToggleFullscreen = () =>
  document.fullscreenElement ? document.exitFullscreen() : document.documentElement.requestFullscreen?.();
window.torroriaScrollIntoView = (id) => document.getElementById(id)?.scrollIntoView({ block: 'center', behavior: 'smooth' });

window.ChartInterop = (() => {
  const charts = {};
  const PENS = ['#4FC3F7', '#FFB74D', '#81C784', '#BA68C8', '#F06292', '#4DB6AC', '#FFF176', '#90A4AE'];
  const css = (n, f) => getComputedStyle(document.documentElement).getPropertyValue(n).trim() || f;
  const PAD = { l: 56, r: 14, t: 22, b: 26 };

  function prep(c) {
    const el = c.canvas, dpr = window.devicePixelRatio || 1;
    const w = el.clientWidth || el.parentElement?.clientWidth || 600, h = el.clientHeight || el.parentElement?.clientHeight || 260;
    if (el.width !== Math.round(w * dpr) || el.height !== Math.round(h * dpr)) { el.width = Math.round(w * dpr); el.height = Math.round(h * dpr); }
    const g = el.getContext('2d');
    g.setTransform(dpr, 0, 0, dpr, 0, 0);
    g.clearRect(0, 0, w, h);
    g.font = '11px system-ui, sans-serif';
    return { g, w, h };
  }
  const fmt = v => Math.abs(v) >= 1000 ? v.toFixed(0) : Math.abs(v) >= 10 ? v.toFixed(1) : v.toFixed(2);
  const tfmt = (ms, span) => { const d = new Date(ms); return span > 2 * 86400e3 ? d.toLocaleDateString() : d.toLocaleTimeString([], { hour: '2-digit', minute: '2-digit' }); };

  // Axes and frame for [x0,x1] x [y0,y1]; returns the scale functions.
  function frame(g, w, h, x0, x1, y0, y1, title) {
    if (y1 <= y0) { y0 -= 1; y1 += 1; }
    const pad = (y1 - y0) * 0.05; y0 -= pad; y1 += pad;
    if (x1 <= x0) x1 = x0 + 1;
    const X = v => PAD.l + (v - x0) / (x1 - x0) * (w - PAD.l - PAD.r);
    const Y = v => h - PAD.b - (v - y0) / (y1 - y0) * (h - PAD.t - PAD.b);
    g.strokeStyle = css('--line', '#3a3c40'); g.fillStyle = css('--text-2', '#9aa0a6'); g.lineWidth = 1;
    for (let i = 0; i <= 4; i++) {
      const v = y0 + (y1 - y0) * i / 4, y = Y(v);
      g.beginPath(); g.moveTo(PAD.l, y); g.lineTo(w - PAD.r, y); g.stroke();
      g.textAlign = 'right'; g.fillText(fmt(v), PAD.l - 6, y + 4);
    }
    for (let i = 0; i <= 5; i++) {
      const v = x0 + (x1 - x0) * i / 5;
      g.textAlign = i === 0 ? 'left' : i === 5 ? 'right' : 'center'; g.fillText(tfmt(v, x1 - x0), X(v), h - 8);
    }
    if (title) { g.textAlign = 'left'; g.fillText(title, PAD.l, 14); }
    return { X, Y, x0, x1 };
  }

  function line(g, pts, X, Y, color, width, dash) {
    g.strokeStyle = color; g.lineWidth = width || 1.5; g.setLineDash(dash || []);
    g.beginPath(); pts.forEach((p, i) => i ? g.lineTo(X(p[0]), Y(p[1])) : g.moveTo(X(p[0]), Y(p[1]))); g.stroke();
    g.setLineDash([]);
  }

  // ---- simple time series: [{name|label, colour?, data|points: [{x: iso, y}]}] ----
  function drawSeries(c) {
    const { g, w, h } = prep(c);
    const sets = (c.series || []).map((s, i) => ({
      name: s.name || s.label || '', color: s.colour || s.color || PENS[i % PENS.length],
      pts: (s.data || s.points || []).map(p => [Date.parse(p.x), +p.y]).filter(p => !isNaN(p[0]))
    }));
    const all = sets.flatMap(s => s.pts);
    if (!all.length) { g.fillStyle = css('--text-2', '#9aa0a6'); g.fillText('No data', w / 2 - 20, h / 2); return; }
    const xs = all.map(p => p[0]), ys = all.map(p => p[1]);
    const f = frame(g, w, h, Math.min(...xs), Math.max(...xs), Math.min(...ys), Math.max(...ys), c.title);
    sets.forEach(s => line(g, s.pts, f.X, f.Y, s.color));
    let lx = w - PAD.r; g.textAlign = 'right';
    sets.slice().reverse().forEach(s => { g.fillStyle = s.color; g.fillText(s.name, lx, 14); lx -= g.measureText(s.name).width + 14; });
  }

  // ---- multi-pen trend with min/max band, limits, reference period, notes and a cursor ----
  function drawTrend(c) {
    const { g, w, h } = prep(c);
    const o = c.options || {}, series = c.series || [];
    const ys = series.flatMap(s => s.pts.flatMap(p => [p[2], p[3]]));
    if (o.reference) ys.push(...o.reference.pts.map(p => p[1]));
    if (o.low != null) ys.push(o.low);
    if (o.high != null) ys.push(o.high);
    const vals = ys.filter(v => v != null && isFinite(v));
    const f = frame(g, w, h, o.fromMs, o.toMs, vals.length ? Math.min(...vals) : 0, vals.length ? Math.max(...vals) : 1, c.title);
    c.f = f;
    series.filter(s => s.slot === o.focusSlot && s.pts.length).forEach(s => {
      g.fillStyle = PENS[s.slot % 8] + '33'; g.beginPath();
      s.pts.forEach((p, i) => i ? g.lineTo(f.X(p[0]), f.Y(p[3])) : g.moveTo(f.X(p[0]), f.Y(p[3])));
      s.pts.slice().reverse().forEach(p => g.lineTo(f.X(p[0]), f.Y(p[2])));
      g.fill();
    });
    if (o.reference) line(g, o.reference.pts, f.X, f.Y, '#bbbbbb', 1.2, [5, 4]);
    series.forEach(s => line(g, s.pts.map(p => [p[0], p[1]]), f.X, f.Y, PENS[s.slot % 8], s.slot === o.focusSlot ? 2.2 : 1.3));
    [[o.low, '#F28C28'], [o.high, '#D32F2F']].forEach(([v, col]) => {
      if (v == null) return;
      line(g, [[o.fromMs, v], [o.toMs, v]], f.X, f.Y, col, 1, [3, 3]);
    });
    g.fillStyle = css('--accent', '#4FC3F7');
    (o.notes || []).forEach(n => { const x = f.X(n.ms); g.fillRect(x - 1, h - PAD.b - 8, 2, 8); g.fillText(String(n.slot), x + 3, h - PAD.b - 2); });
    if (c.cursor != null) {
      const x = f.X(c.cursor);
      g.strokeStyle = c.pinned ? '#ffffff' : '#ffffff88'; g.beginPath(); g.moveTo(x, PAD.t); g.lineTo(x, h - PAD.b); g.stroke();
    }
  }

  function nearest(pts, ms) {
    let best = null, d = Infinity;
    for (const p of pts) { const e = Math.abs(p[0] - ms); if (e < d) { d = e; best = p; } }
    return best ? best[1] : null;
  }

  function cursorAt(c, ms) {
    c.cursor = ms; drawTrend(c);
    if (!c.ref) return;
    const values = new Array(9).fill(null);
    if (ms != null) {
      (c.series || []).forEach(s => { if (s.slot < 8) values[s.slot] = nearest(s.pts, ms); });
      if (c.options?.reference) values[8] = nearest(c.options.reference.pts, ms);
    }
    c.ref.invokeMethodAsync('OnTrendCursor', ms == null ? null : Math.round(ms), values, !!c.pinned).catch(() => { });
  }

  function hook(c) {
    const el = c.canvas;
    const msOf = e => {
      const f = c.f; if (!f) return null;
      const r = el.getBoundingClientRect(), x = e.clientX - r.left;
      if (x < PAD.l || x > r.width - PAD.r) return null;
      return f.x0 + (x - PAD.l) / (r.width - PAD.l - PAD.r) * (f.x1 - f.x0);
    };
    el.onmousemove = e => { if (!c.pinned) cursorAt(c, msOf(e)); };
    el.onmouseleave = () => { if (!c.pinned) cursorAt(c, null); };
    el.onclick = e => { const ms = msOf(e); c.pinned = ms != null && !c.pinned; cursorAt(c, ms); };
  }

  function get(id) { const el = document.getElementById(id); return el instanceof HTMLCanvasElement ? el : null; }
  function redraw(c) { c.kind === 'trend' ? drawTrend(c) : c.kind === 'hist' ? drawHist(c) : drawSeries(c); }
  window.addEventListener('resize', () => Object.values(charts).forEach(c => c.canvas.isConnected && redraw(c)));

  function drawHist(c) {
    const { g, w, h } = prep(c);
    const n = c.counts.length, max = Math.max(1, ...c.counts);
    const bw = (w - PAD.l - PAD.r) / Math.max(1, n);
    g.fillStyle = css('--text-2', '#9aa0a6'); g.textAlign = 'left'; g.fillText(c.title || '', PAD.l, 14);
    c.counts.forEach((v, i) => {
      const bh = v / max * (h - PAD.t - PAD.b);
      g.fillStyle = PENS[0]; g.fillRect(PAD.l + i * bw + 1, h - PAD.b - bh, Math.max(1, bw - 2), bh);
      if (n <= 12 || i % Math.ceil(n / 10) === 0) { g.fillStyle = css('--text-2', '#9aa0a6'); g.textAlign = 'center'; g.fillText(c.labels[i], PAD.l + i * bw + bw / 2, h - 8); }
    });
    g.textAlign = 'right'; g.fillText(String(max), PAD.l - 6, PAD.t + 8); g.fillText('0', PAD.l - 6, h - PAD.b);
  }

  return {
    createTimeSeriesChart(id, series, title) { const canvas = get(id); if (!canvas) return; const c = charts[id] = { canvas, kind: 'series', series, title }; drawSeries(c); },
    updateTimeSeriesChart(id, series) { const c = charts[id]; if (!c || !c.canvas.isConnected) return this.createTimeSeriesChart(id, series, c?.title); c.series = series; drawSeries(c); },
    destroy(id) { const c = charts[id]; if (!c) return; const g = c.canvas.getContext('2d'); g.setTransform(1, 0, 0, 1, 0, 0); g.clearRect(0, 0, c.canvas.width, c.canvas.height); c.canvas.onmousemove = c.canvas.onmouseleave = c.canvas.onclick = null; delete charts[id]; },
    trend(id, series, options, ref) {
      const canvas = get(id); if (!canvas) return false;
      const c = charts[id] = { canvas, kind: 'trend', series, options, ref, cursor: null, pinned: false };
      hook(c); drawTrend(c); return true;
    },
    trendUpdate(id, series, options) {
      const c = charts[id]; if (!c || !c.canvas.isConnected) return false;
      c.series = series; c.options = options; drawTrend(c); return true;
    },
    trendClearCursor(id) { const c = charts[id]; if (!c) return; c.pinned = false; cursorAt(c, null); },
    trendPng(id, title) {
      const c = charts[id]; if (!c) return null;
      c.title = title; const keep = c.cursor; c.cursor = null; drawTrend(c);
      const data = c.canvas.toDataURL('image/png').split(',')[1];
      c.title = null; c.cursor = keep; drawTrend(c); return data;
    },
    createHistogram(id, labels, counts, title) {
      const canvas = get(id); if (!canvas) return false;
      drawHist(charts[id] = { canvas, kind: 'hist', labels, counts, title }); return true;
    },
  };
})();

// Browser push: the service worker shows the alarm notifications the server sends.
window.torroriaPush = {
  supported: () => 'serviceWorker' in navigator && 'PushManager' in window && 'Notification' in window,
  async current() {
    if (!torroriaPush.supported()) return null;
    const reg = await navigator.serviceWorker.getRegistration('/push-sw.js');
    return (await reg?.pushManager.getSubscription())?.endpoint ?? null;
  },
  async subscribe(publicKey) {
    if (!torroriaPush.supported() || await Notification.requestPermission() !== 'granted') return null;
    const reg = await navigator.serviceWorker.register('/push-sw.js');
    await navigator.serviceWorker.ready;
    const raw = atob(publicKey.replace(/-/g, '+').replace(/_/g, '/') + '='.repeat((4 - publicKey.length % 4) % 4));
    const key = Uint8Array.from(raw, c => c.charCodeAt(0));
    const sub = (await reg.pushManager.getSubscription()) || await reg.pushManager.subscribe({ userVisibleOnly: true, applicationServerKey: key });
    const b64 = buf => btoa(String.fromCharCode(...new Uint8Array(buf))).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
    return { endpoint: sub.endpoint, p256dh: b64(sub.getKey('p256dh')), auth: b64(sub.getKey('auth')) };
  },
  async unsubscribe() {
    const reg = torroriaPush.supported() ? await navigator.serviceWorker.getRegistration('/push-sw.js') : null;
    const sub = await reg?.pushManager.getSubscription();
    if (!sub) return null;
    await sub.unsubscribe();
    return sub.endpoint;
  },
};
