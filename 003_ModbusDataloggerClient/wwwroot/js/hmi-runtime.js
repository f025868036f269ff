// HMI runtime: stage size reports, keyboard shortcuts, full screen.
export function observeSize(stage, ref) {
  const report = () => {
    const r = stage.getBoundingClientRect();
    ref.invokeMethodAsync('OnStageResize', r.width, r.height, window.innerWidth, window.innerHeight).catch(() => { });
  };
  const ro = new ResizeObserver(report);
  ro.observe(stage);
  window.addEventListener('resize', report);
  report();
  return { dispose() { ro.disconnect(); window.removeEventListener('resize', report); } };
}

export function hotkeys(ref) {
  const onKey = e => {
    const t = e.target;
    if (t && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName))) return;
    const key = e.key === 'Escape' ? 'escape'
      : e.altKey && e.key === 'ArrowLeft' ? 'back'
      : e.altKey && e.key === 'ArrowRight' ? 'forward' : null;
    if (!key) return;
    e.preventDefault();
    ref.invokeMethodAsync('OnHotkey', key).catch(() => { });
  };
  document.addEventListener('keydown', onKey);
  return { dispose() { document.removeEventListener('keydown', onKey); } };
}

export function toggleFullscreen() {
  return document.fullscreenElement ? document.exitFullscreen() : document.documentElement.requestFullscreen?.();
}
