// Un tab Word: pagina desenata din model, cu textul editat pe loc. Antetul si subsolul se arata, dar
// nu se editeaza: pleaca la salvare asa cum au venit.
import { isSpecial, joinBlock, runWordTool, setText, splitBlock, splitRuns } from './word.js';

const Writes = new Set(['inlocuieste_paragraf', 'insereaza_paragraf']);

/** The text of a paragraph element as the model counts it: special runs and breaks count nothing. */
function textIn(node) {
  if (node.nodeType === Node.TEXT_NODE) return node.nodeValue;
  if (node.nodeType !== Node.ELEMENT_NODE && node.nodeType !== Node.DOCUMENT_FRAGMENT_NODE) return '';
  if (node.dataset?.special !== undefined || node.nodeName === 'BR') return '';
  return [...node.childNodes].map(textIn).join('');
}

function caretOffset(p) {
  const selection = window.getSelection();
  if (!selection.rangeCount || !p.contains(selection.anchorNode)) return null;
  const range = document.createRange();
  range.setStart(p, 0);
  range.setEnd(selection.anchorNode, selection.anchorOffset);
  return textIn(range.cloneContents()).length;
}

function placeCaret(p, offset) {
  p.focus();
  const walker = document.createTreeWalker(p, NodeFilter.SHOW_TEXT, {
    acceptNode: (n) => (n.parentElement.closest('[data-special]') ? NodeFilter.FILTER_REJECT : NodeFilter.FILTER_ACCEPT),
  });
  let node;
  let left = offset;
  const range = document.createRange();
  range.setStart(p, 0);
  while ((node = walker.nextNode())) {
    if (left <= node.nodeValue.length) { range.setStart(node, left); break; }
    left -= node.nodeValue.length;
  }
  range.collapse(true);
  window.getSelection().removeAllRanges();
  window.getSelection().addRange(range);
}

const pt = (v) => `${v}pt`;
const cm = (v) => `${v}cm`;

function runElement(run, style) {
  if (run.break) return document.createElement('br');
  if (run.image) {
    const img = document.createElement('img');
    img.src = run.image;
    if (run.imageWidth) img.style.width = pt(run.imageWidth);
    if (run.imageHeight) img.style.height = pt(run.imageHeight);
    img.dataset.special = '';
    img.contentEditable = 'false';
    return img;
  }
  const span = document.createElement('span');
  if (isSpecial(run)) {
    // Opaque content is shown by its preview and kept untouched.
    span.className = 'opaque';
    span.textContent = run.preview ?? (run.field ? '' : '▣');
    span.dataset.special = '';
    span.contentEditable = 'false';
    return span;
  }
  span.textContent = run.text;
  const s = span.style;
  const bold = run.bold ?? style?.bold;
  if (bold) s.fontWeight = 'bold';
  if (run.italic ?? style?.italic) s.fontStyle = 'italic';
  const lines = [(run.underline ?? style?.underline) && 'underline', (run.strike ?? style?.strike) && 'line-through'].filter(Boolean);
  if (lines.length) s.textDecoration = lines.join(' ');
  const size = run.size ?? style?.size;
  if (size) s.fontSize = pt(size);
  if (run.color ?? style?.color) s.color = run.color ?? style.color;
  if (run.font ?? style?.font) s.fontFamily = `"${run.font ?? style.font}", sans-serif`;
  if (run.highlight) s.backgroundColor = run.highlight;
  if (run.verticalAlign === 'sub' || run.verticalAlign === 'super') { s.verticalAlign = run.verticalAlign; s.fontSize = '0.7em'; }
  return span;
}

export function openWord(container, doc, { onDirty, onImage }) {
  const elements = new WeakMap();
  let lastCaret = null;

  const styleOf = (block) => ({ ...(doc.defaults ?? {}), ...((block.style && doc.styles?.[block.style]) ?? {}) });

  function paragraph(block, blocks, editable) {
    const p = document.createElement('p');
    const style = styleOf(block);
    const s = p.style;
    const align = block.align ?? style.align;
    if (align) s.textAlign = align;
    if (block.indent ?? style.indent) s.marginLeft = cm(block.indent ?? style.indent);
    if (block.indentRight ?? style.indentRight) s.marginRight = cm(block.indentRight ?? style.indentRight);
    if (block.firstLine ?? style.firstLine) s.textIndent = cm(block.firstLine ?? style.firstLine);
    s.marginTop = pt(block.spaceBefore ?? style.spaceBefore ?? 0);
    s.marginBottom = pt(block.spaceAfter ?? style.spaceAfter ?? 0);
    const rule = block.lineRule ?? style.lineRule;
    if (rule === 'auto') s.lineHeight = String(1.15 * (block.lineSpacing ?? style.lineSpacing ?? 1));
    else if (rule && (block.linePoints ?? style.linePoints)) s.lineHeight = pt(block.linePoints ?? style.linePoints);
    else if (block.gridLine) s.lineHeight = pt(block.gridLine);
    if (block.listKind) { p.classList.add('list'); p.dataset.marker = block.listKind === 'bullet' ? '•' : `${(block.listLevel ?? 0) + 1}.`; }
    for (const run of block.runs ?? []) p.append(runElement(run, style));
    if (!p.textContent && !p.querySelector('img')) p.append(document.createElement('br'));
    if (editable) {
      p.contentEditable = 'true';
      elements.set(block, p);
      p.addEventListener('input', () => { setText(block, textIn(p)); onDirty(); });
      const remember = () => { lastCaret = { block, offset: caretOffset(p) ?? 0 }; };
      p.addEventListener('keyup', remember);
      p.addEventListener('mouseup', remember);
      p.addEventListener('keydown', (event) => keydown(event, p, block, blocks));
    }
    return p;
  }

  function table(block, editable) {
    const t = document.createElement('table');
    for (const row of block.rows ?? []) {
      const tr = t.insertRow();
      for (const cell of row) {
        if (cell.verticalMerge === 'continue') continue;
        const td = tr.insertCell();
        if (cell.span) td.colSpan = cell.span;
        if (cell.rowSpan) td.rowSpan = cell.rowSpan;
        if (cell.width) td.style.width = cm(cell.width);
        if (cell.fill) td.style.background = cell.fill;
        if (cell.borders) [td.style.borderTop, td.style.borderRight, td.style.borderBottom, td.style.borderLeft] = cell.borders;
        if (cell.verticalAlign) td.style.verticalAlign = cell.verticalAlign;
        blocksInto(cell.blocks, td, editable);
      }
    }
    return t;
  }

  function blocksInto(blocks, parent, editable) {
    for (const block of blocks ?? []) parent.append(block.kind === 'table' ? table(block, editable) : paragraph(block, blocks, editable));
  }

  function keydown(event, p, block, blocks) {
    if (event.key === 'Enter') {
      event.preventDefault();
      setText(block, textIn(p));
      const created = splitBlock(blocks, blocks.indexOf(block), caretOffset(p) ?? 0);
      render();
      placeCaret(elements.get(created), 0);
      onDirty();
    } else if (event.key === 'Backspace' && window.getSelection().isCollapsed && caretOffset(p) === 0) {
      const index = blocks.indexOf(block);
      if (index <= 0) return;
      event.preventDefault();
      setText(block, textIn(p));
      const previous = blocks[index - 1];
      const offset = joinBlock(blocks, index);
      if (offset === null) return;
      render();
      placeCaret(elements.get(previous), offset);
      onDirty();
    }
  }

  function render() {
    const page = doc.page ?? { width: 21, top: 2.54, right: 2.54, bottom: 2.54, left: 2.54 };
    const sheet = document.createElement('div');
    sheet.className = 'page';
    sheet.style.width = cm(page.width);
    sheet.style.padding = `${cm(page.top)} ${cm(page.right)} ${cm(page.bottom)} ${cm(page.left)}`;
    for (const [part, name] of [[doc.header, 'header'], [doc.blocks, 'body'], [doc.footer, 'footer']]) {
      const el = document.createElement('div');
      el.className = name;
      blocksInto(part, el, name === 'body');
      sheet.append(el);
    }
    container.replaceChildren(sheet);
  }

  render();

  return {
    model: () => doc,
    selection: () => window.getSelection()?.toString() ?? '',
    runTool(name, input) {
      const output = runWordTool(doc, name, input);
      if (Writes.has(name)) { render(); onDirty(); }
      return output;
    },
    /** A picture from a file goes in at the caret; the host gets its bytes under the run's key. */
    async insertImage(file) {
      const target = lastCaret ?? { block: doc.blocks.find((b) => b.kind !== 'table'), offset: 0 };
      if (!target.block) return;
      const data = await new Promise((resolve) => { const r = new FileReader(); r.onload = () => resolve(r.result); r.readAsDataURL(file); });
      const img = await new Promise((resolve, reject) => { const i = new Image(); i.onload = () => resolve(i); i.onerror = reject; i.src = data; });
      const page = doc.page ?? { width: 21, left: 2.54, right: 2.54 };
      const maxWidth = ((page.width - page.left - page.right) / 2.54) * 72;
      const widthPt = Math.min(img.naturalWidth * 0.75, maxWidth);
      const heightPt = (widthPt * img.naturalHeight) / img.naturalWidth;
      const key = `img${Date.now()}`;
      onImage({ key, data: data.split(',')[1], contentType: file.type || 'image/png', widthPt, heightPt });
      const [before, after] = splitRuns(target.block.runs, target.offset);
      target.block.runs = [...before, { text: '', newImage: key, image: data, imageWidth: widthPt, imageHeight: heightPt }, ...after];
      render();
      onDirty();
    },
    dispose: () => container.replaceChildren(),
  };
}
