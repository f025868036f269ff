// HMI builder: artboard coordinates, palette drag and drop, the cursor readout, leave prompts.
const artboard = root => root?.querySelector('.hb-artboard');

// Client point -> artboard point (the artboard is scaled by the zoom).
export function artboardPoint(root, clientX, clientY) {
  const a = artboard(root);
  if (!a) return [0, 0];
  const r = a.getBoundingClientRect();
  const zoom = a.offsetWidth ? r.width / a.offsetWidth : 1;
  return [Math.round((clientX - r.left) / zoom), Math.round((clientY - r.top) / zoom)];
}

// Size of the visible canvas area, for fit-to-view.
export function canvasSize(root) {
  const v = root?.querySelector('.hb-viewport') || root;
  return v ? [v.clientWidth, v.clientHeight] : [0, 0];
}

// Shows the pointer's artboard position in the status bar's .hb-cursor.
export function trackCursor(root) {
  const onMove = e => {
    const out = root.querySelector('.hb-cursor');
    if (!out || !artboard(root)) return;
    const [x, y] = artboardPoint(root, e.clientX, e.clientY);
    out.textContent = `${x}, ${y}`;
  };
  root.addEventListener('pointermove', onMove);
  return { dispose() { root.removeEventListener('pointermove', onMove); } };
}

// Palette and tag items are [draggable]; the artboard accepts the drop.
export function enableDrag(root) {
  root.addEventListener('dragstart', e => { if (e.target.closest?.('[draggable="true"]')) e.dataTransfer.setData('text/plain', ''); });
  root.addEventListener('dragover', e => { if (e.target.closest?.('.hb-viewport')) { e.preventDefault(); e.dataTransfer.dropEffect = 'copy'; } });
}

export function confirmLeave(message) { return window.confirm(message); }
