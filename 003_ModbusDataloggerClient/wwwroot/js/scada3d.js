// 3D plant view, plainest form: every object is a shaded box (a cylinder-ish tank, a long pipe, ...)
// drawn in perspective on a 2D canvas. Orbit with the left button, pan with the right (or Shift),
// zoom with the wheel. In the editor, dragging a selected object moves / rotates / scales it.
let S = null;

const SIZES = { tank: [1.6, 3, 1.6], silo: [1.6, 3.4, 1.6], htank: [3, 1.4, 1.4], mixer: [1.6, 2.2, 1.6], reactor: [1.6, 2.6, 1.6],
  coolingtower: [2.4, 3, 2.4], separator: [1, 2.4, 1], scrubber: [1, 3.4, 1], pump: [1.2, 0.9, 0.8], motor: [1, 0.8, 0.8],
  blower: [1.2, 1.2, 0.8], compressor: [1.6, 1.2, 1], turbine: [2, 1.4, 1.2], centrifuge: [1.2, 1.2, 1.2], valve: [0.6, 0.6, 0.6],
  ctrlvalve: [0.6, 0.9, 0.6], checkvalve: [0.6, 0.5, 0.5], butterfly: [0.5, 0.6, 0.5], damper: [1, 1, 0.3], pipe: [3, 0.3, 0.3],
  elbow: [0.6, 0.3, 0.6], tee: [0.9, 0.3, 0.6], expansion: [0.8, 0.4, 0.4], reducer: [0.7, 0.4, 0.4], transformer: [1.6, 1.6, 1.2],
  mcc: [2, 2.2, 0.6], vfd: [0.6, 1, 0.4], generator: [2, 1.4, 1.2], display: [1, 0.6, 0.1], stacklight: [0.2, 1, 0.2],
  pressgauge: [0.4, 0.4, 0.2], tempprobe: [0.15, 0.8, 0.15], flowmeter: [0.7, 0.5, 0.5], leveltx: [0.3, 0.8, 0.3], beacon: [0.3, 0.4, 0.3],
  heatx: [2.4, 0.8, 0.8], conveyor: [4, 0.6, 1], boiler: [2.4, 2.4, 1.8], furnace: [2.4, 2, 2], chiller: [2, 1.4, 1.2], model: [1, 1, 1], text: [0.1, 0.1, 0.1] };
const RAMPS = { cool: ['#1e3a8a', '#38bdf8'], hot: ['#fde047', '#dc2626'], greenred: ['#22c55e', '#ef4444'], cyanmagenta: ['#06b6d4', '#d946ef'] };
const PRI = { 1: '#D32F2F', 2: '#F28C28', 3: '#F2D024', 4: '#C061CB' };

const camel = v => Array.isArray(v) ? v.map(camel) : v && typeof v === 'object'
  ? Object.fromEntries(Object.entries(v).map(([k, x]) => [k[0].toLowerCase() + k.slice(1), camel(x)])) : v;
const sub = (a, b) => [a[0] - b[0], a[1] - b[1], a[2] - b[2]];
const dot = (a, b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
const cross = (a, b) => [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
const norm = a => { const l = Math.hypot(...a) || 1; return [a[0] / l, a[1] / l, a[2] / l]; };
const hex = c => { const m = /^#?([0-9a-f]{6})$/i.exec(c || ''); const n = m ? parseInt(m[1], 16) : 0x8a9099; return [n >> 16, (n >> 8) & 255, n & 255]; };
const mix = (a, b, t) => { const x = hex(a), y = hex(b); return '#' + x.map((v, i) => Math.round(v + (y[i] - v) * t).toString(16).padStart(2, '0')).join(''); };
const shade = (c, k, alpha) => { const [r, g, b] = hex(c); return `rgba(${r * k | 0},${g * k | 0},${b * k | 0},${alpha})`; };

export function init(containerId, mode, ref) {
  dispose();
  const host = document.getElementById(containerId);
  if (!host) return false;
  const canvas = document.createElement('canvas');
  canvas.style.cssText = 'width:100%;height:100%;display:block;touch-action:none;';
  host.appendChild(canvas);
  S = { host, canvas, g: canvas.getContext('2d'), mode, ref, objs: [], values: {}, qualities: {}, alarms: [], overrides: {},
    labels: 'all', xray: false, rotate: false, env: true, sel: new Set(), hover: null, gizmo: 'translate', snap: { enabled: false },
    cam: { pos: [9, 7.5, 12], target: [0, 1, 0] }, fly: null, drag: null, faces: [], bg: null };
  canvas.addEventListener('pointerdown', down);
  canvas.addEventListener('pointermove', move);
  canvas.addEventListener('pointerup', up);
  canvas.addEventListener('wheel', wheel, { passive: false });
  canvas.addEventListener('contextmenu', e => e.preventDefault());
  const loop = t => { if (!S || S.canvas !== canvas) return; frame(t); S.raf = requestAnimationFrame(loop); };
  S.raf = requestAnimationFrame(loop);
  return true;
}

export function dispose() {
  if (!S) return;
  cancelAnimationFrame(S.raf);
  S.canvas.remove();
  S = null;
}

export function loadScene(json, opts) {
  if (!S) return;
  let doc = {};
  try { doc = camel(typeof json === 'string' ? JSON.parse(json || '{}') : json) || {}; } catch { }
  S.objs = (doc.objects || []).map(camel);
  S.bg = doc.settings?.background || null;
  if (doc.settings) S.env = doc.settings.environment !== false;
  const o = camel(opts || {});
  if (!o.keepCamera || o.frame) frameAll(false);
}
export function getSceneJson() { return JSON.stringify({ objects: S ? S.objs : [] }); }
export function addObject(o) { if (S) S.objs.push(camel(o)); }
export function updateObject(o) { if (!S) return; o = camel(o); const i = S.objs.findIndex(x => x.id === o.id); if (i >= 0) S.objs[i] = o; else S.objs.push(o); }
export function removeObject(id) { if (S) { S.objs = S.objs.filter(o => o.id !== id); S.sel.delete(id); } }
export function setTransform(id, t) { const o = S?.objs.find(x => x.id === id); if (o) Object.assign(o, camel(t)); }
export function select(ids) { if (S) S.sel = new Set(ids || []); }
export function selectById(id) { if (S) S.sel = new Set(id ? [id] : []); }
export function setValues(v) { if (S) S.values = Array.isArray(v) ? {} : { ...S.values, ...v }; }
export function setQualities(q) { if (S) S.qualities = Array.isArray(q) ? {} : { ...S.qualities, ...q }; }
export function setAlarms(list) { if (S) S.alarms = (list || []).map(camel).map(a => ({ tag: a.tag, priority: a.priority, acked: a.acked ?? a.state === true })); }
export function setOverrides(map) { if (S) S.overrides = map || {}; }
export function setLabelMode(m) { if (S) S.labels = m || 'all'; }
export function setXray(on) { if (S) S.xray = !!on; }
export function setAutoRotate(on) { if (S) S.rotate = !!on; }
export function setEnvironment(on) { if (S) S.env = !!on; }
export function setGizmoMode(m) { if (S) S.gizmo = m || 'translate'; }
export function setSnap(s) { if (S) S.snap = camel(s || {}); }
export function getCamera() { return S ? { pos: [...S.cam.pos], target: [...S.cam.target] } : null; }
export function getObjectTags() { return {}; }          // no imported-model metadata in the plain view
export function getModelNodes() { return []; }           // models show as boxes: no node tree
export function highlightNode(id) { if (S) S.highlight = id || null; }

export function flyTo(v, ms) {
  if (!S) return;
  v = camel(v);
  S.fly = { from: getCamera(), to: { pos: v.pos, target: v.target }, t0: performance.now(), ms: ms || 600 };
}

function bounds(list) {
  const pts = list.flatMap(o => corners(o));
  if (!pts.length) return null;
  const lo = [0, 1, 2].map(i => Math.min(...pts.map(p => p[i]))), hi = [0, 1, 2].map(i => Math.max(...pts.map(p => p[i])));
  return { c: lo.map((v, i) => (v + hi[i]) / 2), r: Math.max(2, Math.hypot(...sub(hi, lo)) / 2) };
}
function look(b, ms) {
  const dir = norm(sub(S.cam.pos, S.cam.target));
  const to = { target: b.c, pos: b.c.map((v, i) => v + dir[i] * b.r * 2.4) };
  if (ms) S.fly = { from: getCamera(), to, t0: performance.now(), ms }; else { S.cam = to; S.fly = null; }
}
export function frameAll(animate) { const b = S && bounds(S.objs.filter(o => !o.hidden)); if (b) look(b, animate ? 600 : 0); }
export function focusObject(id) { const o = S?.objs.find(x => x.id === id); const b = o && bounds([o]); if (b) look({ c: b.c, r: Math.max(b.r, 2) }, 600); }

// ---- geometry ----
function dims(o) { const d = SIZES[o.type] || [1, 1, 1]; return [d[0] * (o.sx ?? 1), d[1] * (o.sy ?? 1), d[2] * (o.sz ?? 1)]; }
function corners(o, frac = 1) {
  const [w, h, d] = dims(o), c = Math.cos(o.rotY || 0), s = Math.sin(o.rotY || 0), out = [];
  for (const [a, b, e] of [[-1, 0, -1], [1, 0, -1], [1, 0, 1], [-1, 0, 1], [-1, 1, -1], [1, 1, -1], [1, 1, 1], [-1, 1, 1]]) {
    const x = a * w / 2, z = e * d / 2;
    out.push([(o.x || 0) + x * c + z * s, (o.y || 0) + b * h * frac, (o.z || 0) - x * s + z * c]);
  }
  return out;
}
const FACES = [[0, 1, 2, 3, 0.45], [4, 5, 6, 7, 1], [0, 1, 5, 4, 0.75], [2, 3, 7, 6, 0.7], [1, 2, 6, 5, 0.85], [3, 0, 4, 7, 0.6]];

function view() {
  const { pos, target } = S.cam, f = norm(sub(target, pos)), r = norm(cross(f, [0, 1, 0])), u = cross(r, f);
  const w = S.canvas.clientWidth, h = S.canvas.clientHeight, focal = h / (2 * Math.tan(25 * Math.PI / 180));
  return p => { const d = sub(p, pos), z = dot(d, f); return z <= 0.05 ? null : [w / 2 + dot(d, r) / z * focal, h / 2 - dot(d, u) / z * focal, z]; };
}

// ---- what an object shows ----
const val = t => t && S.values[t] != null ? S.values[t] : null;
function alarmOf(o) {
  const tags = [o.props?.levelTag, o.props?.runTag, o.props?.openTag, o.props?.flowTag, o.props?.valueTag, o.props?.pressureTag,
    o.props?.tempTag, ...(o.props?.alarmTags || '').split(',')].filter(Boolean).map(t => t.trim().toLowerCase());
  const name = (o.name || '').toLowerCase();
  return S.alarms.filter(a => a.tag && (tags.includes(a.tag.toLowerCase()) || (name && a.tag.toLowerCase().startsWith(name))))
    .sort((a, b) => (a.acked - b.acked) || (a.priority - b.priority))[0];
}
function colorOf(o, now) {
  const p = o.props || {}, ov = S.overrides[o.id] || {};
  let c = ov.color || o.color || '#8A9099';
  if (p.colorTag && val(p.colorTag) != null) {
    const r = RAMPS[p.ramp] || RAMPS.cool, lo = p.colorMin ?? 0, hi = p.colorMax ?? 100;
    c = mix(r[0], r[1], Math.min(1, Math.max(0, (val(p.colorTag) - lo) / ((hi - lo) || 1))));
  }
  if (val(p.runTag) > 0 || val(p.flowTag) > 0) c = mix(c, '#22c55e', 0.45);
  const a = alarmOf(o);
  if (a && (!a.acked ? Math.floor(now / 500) % 2 === 0 : true)) c = PRI[a.priority] || PRI[4];
  if (ov.blink === true && Math.floor(now / 400) % 2 === 0) c = mix(c, '#ffffff', 0.5);
  if (Object.keys(S.qualities).length && [p.levelTag, p.valueTag, p.runTag].some(t => t && S.qualities[t] && S.qualities[t] !== 'Good')) c = mix(c, '#5E6268', 0.7);
  return c;
}
function labelOf(o) {
  const p = o.props || {}, ov = S.overrides[o.id] || {};
  if (ov.label != null && ov.label !== '') return [o.name, ov.label];
  if (o.type === 'text') return [p.customText || o.name, null];
  const d = p.decimals ?? 1, u = p.unit ? ' ' + p.unit : '';
  const t = [p.valueTag, p.levelTag, p.pressureTag, p.tempTag, p.speedTag, p.flowTag, p.openTag].find(x => val(x) != null);
  return [o.name, t ? val(t).toFixed(d) + (t === p.levelTag && !p.unit ? ' %' : u) : null];
}

// ---- drawing ----
function frame(now) {
  const { canvas, g } = S, dpr = window.devicePixelRatio || 1, w = canvas.clientWidth, h = canvas.clientHeight;
  if (!w || !h) return;
  if (canvas.width !== Math.round(w * dpr) || canvas.height !== Math.round(h * dpr)) { canvas.width = Math.round(w * dpr); canvas.height = Math.round(h * dpr); }
  if (S.fly) {
    const t = Math.min(1, (now - S.fly.t0) / S.fly.ms), e = t * t * (3 - 2 * t), L = (a, b) => a.map((v, i) => v + (b[i] - v) * e);
    S.cam = { pos: L(S.fly.from.pos, S.fly.to.pos), target: L(S.fly.from.target, S.fly.to.target) };
    if (t >= 1) S.fly = null;
  } else if (S.rotate) orbit(0.002, 0);
  g.setTransform(dpr, 0, 0, dpr, 0, 0);
  const bg = g.createLinearGradient(0, 0, 0, h);
  bg.addColorStop(0, S.env ? '#2b3440' : '#1c1d20'); bg.addColorStop(1, S.env ? '#11151a' : '#1c1d20');
  g.fillStyle = S.bg && !S.bg.includes('gradient') ? S.bg : bg; g.fillRect(0, 0, w, h);
  const P = view();
  if (S.env) {                                           // floor grid
    g.strokeStyle = 'rgba(148,163,184,0.12)'; g.lineWidth = 1;
    for (let i = -20; i <= 20; i += 2) for (const [a, b] of [[[i, 0, -20], [i, 0, 20]], [[-20, 0, i], [20, 0, i]]]) {
      const p = P(a), q = P(b); if (p && q) { g.beginPath(); g.moveTo(p[0], p[1]); g.lineTo(q[0], q[1]); g.stroke(); }
    }
  }
  const faces = [];
  for (const o of S.objs) {
    if (o.hidden || (S.overrides[o.id] || {}).visible === false || o.type === 'text') continue;
    const col = colorOf(o, now), sel = S.sel.has(o.id) || S.highlight === o.id, alpha = S.xray ? 0.35 : 1;
    const shell = o.type === 'tank' || o.type === 'silo' || o.type === 'htank';
    const add = (cs, c, a, liquid) => FACES.forEach(([i, j, k, l, lum]) => {
      const pts = [cs[i], cs[j], cs[k], cs[l]].map(P);
      if (pts.some(p => !p)) return;
      faces.push({ o, pts, z: pts.reduce((s, p) => s + p[2], 0) / 4 - (liquid ? 0.01 : 0), fill: shade(c, lum, a), sel });
    });
    add(corners(o), col, shell ? Math.min(alpha, 0.45) : alpha);
    const lvl = val(o.props?.levelTag);
    if (shell && lvl != null) add(corners(o, Math.min(1, Math.max(0, lvl / 100))), o.props?.liquidColor || '#3b82f6', alpha, true);
  }
  faces.sort((a, b) => b.z - a.z);
  for (const f of faces) {
    g.beginPath(); f.pts.forEach((p, i) => i ? g.lineTo(p[0], p[1]) : g.moveTo(p[0], p[1])); g.closePath();
    g.fillStyle = f.fill; g.fill();
    g.strokeStyle = f.sel ? '#4FC3F7' : 'rgba(0,0,0,0.35)'; g.lineWidth = f.sel ? 2 : 1; g.stroke();
  }
  S.faces = faces;
  g.font = '12px system-ui, sans-serif'; g.textAlign = 'center';
  for (const o of S.objs) {
    if (o.hidden || (S.overrides[o.id] || {}).visible === false) continue;
    const show = o.type === 'text' || S.labels === 'all' || (S.labels === 'hover' && (S.hover === o.id || S.sel.has(o.id)));
    if (!show) continue;
    const [w0, h0] = dims(o), p = P([o.x || 0, (o.y || 0) + h0 + 0.3, o.z || 0]);
    if (!p) continue;
    const [name, value] = labelOf(o), text = value ? `${name}  ${value}` : name;
    if (!text) continue;
    const tw = g.measureText(text).width + 10;
    g.fillStyle = 'rgba(20,22,26,0.8)'; g.fillRect(p[0] - tw / 2, p[1] - 16, tw, 18);
    g.fillStyle = '#E6E7E9'; g.fillText(text, p[0], p[1] - 3);
  }
}

// ---- pointer ----
function hit(e) {
  const r = S.canvas.getBoundingClientRect(), x = e.clientX - r.left, y = e.clientY - r.top;
  for (let i = S.faces.length - 1; i >= 0; i--) {          // nearest face is drawn last
    const p = S.faces[i].pts; let inside = false;
    for (let a = 0, b = p.length - 1; a < p.length; b = a++)
      if ((p[a][1] > y) !== (p[b][1] > y) && x < (p[b][0] - p[a][0]) * (y - p[a][1]) / (p[b][1] - p[a][1]) + p[a][0]) inside = !inside;
    if (inside) return S.faces[i].o;
  }
  return null;
}
function orbit(dYaw, dPitch) {
  const d = sub(S.cam.pos, S.cam.target), r = Math.hypot(...d);
  let yaw = Math.atan2(d[0], d[2]) + dYaw, pitch = Math.asin(d[1] / r) + dPitch;
  pitch = Math.max(0.05, Math.min(1.5, pitch));
  S.cam.pos = [S.cam.target[0] + r * Math.cos(pitch) * Math.sin(yaw), S.cam.target[1] + r * Math.sin(pitch), S.cam.target[2] + r * Math.cos(pitch) * Math.cos(yaw)];
}
const call = (m, ...a) => S.ref?.invokeMethodAsync(m, ...a).catch(() => { });
const snapTo = (v, step) => S.snap.enabled && step ? Math.round(v / step) * step : v;

function down(e) {
  S.canvas.setPointerCapture(e.pointerId);
  const o = hit(e);
  const edit = S.mode === 'editor' && o && S.sel.has(o.id) && !o.locked && e.button === 0 && !e.shiftKey;
  S.drag = { x: e.clientX, y: e.clientY, moved: false, obj: edit ? o : null, hit: o, pan: e.button === 2 || (e.shiftKey && !o),
    start: edit ? { x: o.x || 0, z: o.z || 0, rotY: o.rotY || 0, sx: o.sx ?? 1, sy: o.sy ?? 1, sz: o.sz ?? 1 } : null };
  S.fly = null;
}
function move(e) {
  const d = S.drag;
  if (!d) { const o = hit(e); S.hover = o?.id || null; S.canvas.style.cursor = o ? 'pointer' : 'grab'; return; }
  const dx = e.clientX - d.x, dy = e.clientY - d.y;
  if (!d.moved && Math.hypot(dx, dy) < 4) return;
  if (!d.moved && d.obj) call('OnGizmoStart3d');
  d.moved = true;
  if (d.obj) {
    const o = d.obj, s = d.start, dist = Math.hypot(...sub(S.cam.pos, S.cam.target));
    if (S.gizmo === 'rotate') o.rotY = snapTo(s.rotY + dx * 0.01, (S.snap.rot || 0) * Math.PI / 180);
    else if (S.gizmo === 'scale') { const k = Math.max(0.05, 1 - dy * 0.01); o.sx = snapTo(s.sx * k, S.snap.scale); o.sy = snapTo(s.sy * k, S.snap.scale); o.sz = snapTo(s.sz * k, S.snap.scale); }
    else {
      const f = norm(sub(S.cam.target, S.cam.pos)), r = norm(cross(f, [0, 1, 0])), fw = norm([f[0], 0, f[2]]), k = dist / S.canvas.clientHeight * 0.9;
      o.x = snapTo(s.x + (r[0] * dx - fw[0] * dy) * k, S.snap.move); o.z = snapTo(s.z + (r[2] * dx - fw[2] * dy) * k, S.snap.move);
    }
  } else if (d.pan) {
    const f = norm(sub(S.cam.target, S.cam.pos)), r = norm(cross(f, [0, 1, 0])), u = cross(r, f), k = Math.hypot(...sub(S.cam.pos, S.cam.target)) / S.canvas.clientHeight;
    const m = [0, 1, 2].map(i => (-r[i] * (e.clientX - d.x) + u[i] * (e.clientY - d.y)) * k);
    S.cam.pos = S.cam.pos.map((v, i) => v + m[i]); S.cam.target = S.cam.target.map((v, i) => v + m[i]);
    d.x = e.clientX; d.y = e.clientY;
  } else { orbit(-(e.clientX - d.x) * 0.008, (e.clientY - d.y) * 0.008); d.x = e.clientX; d.y = e.clientY; }
}
function up(e) {
  const d = S.drag; S.drag = null;
  if (!d) return;
  if (d.moved && d.obj) { const o = d.obj; call('OnTransform3d', o.id, o.x || 0, o.y || 0, o.z || 0, o.rotY || 0, o.sx ?? 1, o.sy ?? 1, o.sz ?? 1); return; }
  if (d.moved) return;
  const o = d.hit;
  if (S.mode === 'editor') {
    if (o && e.shiftKey) { S.sel.has(o.id) ? S.sel.delete(o.id) : S.sel.add(o.id); } else S.sel = new Set(o ? [o.id] : []);
    call('OnSelection3d', [...S.sel]);
  } else {
    S.sel = new Set(o ? [o.id] : []);
    call('OnObjectClick3d', o ? o.id : '', e.clientX, e.clientY);
  }
}
function wheel(e) {
  e.preventDefault();
  const k = Math.exp(e.deltaY * 0.001), d = sub(S.cam.pos, S.cam.target);
  if (Math.hypot(...d) * k < 1.5 && k < 1) return;
  S.cam.pos = S.cam.target.map((v, i) => v + d[i] * k);
}
