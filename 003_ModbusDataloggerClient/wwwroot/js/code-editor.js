// The code editor is a textarea: Tab indents, Ctrl+S saves, text is inserted at the caret.
const attached = new WeakMap();

export function attach(el, ref) {
  if (!el || attached.has(el)) return;
  const onKey = e => {
    if ((e.ctrlKey || e.metaKey) && e.key.toLowerCase() === 's') { e.preventDefault(); ref.invokeMethodAsync('Save'); }
    else if (e.key === 'Tab' && !e.shiftKey && !el.readOnly) { e.preventDefault(); insertText(el, '  '); }
  };
  el.addEventListener('keydown', onKey);
  attached.set(el, onKey);
}

export function detach(el) {
  const onKey = el && attached.get(el);
  if (onKey) { el.removeEventListener('keydown', onKey); attached.delete(el); }
}

export function getValue(el) { return el ? el.value : ''; }

function insertText(el, text) {
  const s = el.selectionStart ?? el.value.length, e = el.selectionEnd ?? s;
  el.value = el.value.slice(0, s) + text + el.value.slice(e);
  el.selectionStart = el.selectionEnd = s + text.length;
  el.focus();
  el.dispatchEvent(new Event('input', { bubbles: true }));
}

export function insert(el, text) { if (el) insertText(el, text); return getValue(el); }

export function matchesMedia(query) { return window.matchMedia(query).matches; }

export function isDocumentVisible() { return document.visibilityState === 'visible'; }

// Keeps a log scrolled to its newest line unless the reader has scrolled up.
export function autoScroll(el) {
  if (!el || el._autoScroll) return;
  let stick = true;
  el.addEventListener('scroll', () => { stick = el.scrollHeight - el.scrollTop - el.clientHeight < 24; });
  el._autoScroll = new MutationObserver(() => { if (stick) el.scrollTop = el.scrollHeight; });
  el._autoScroll.observe(el, { childList: true, subtree: true });
  el.scrollTop = el.scrollHeight;
}
