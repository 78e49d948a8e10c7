// Pagina SelraRel: taburile documentelor deschise, butoanele, panoul asistentului. Vorbeste cu gazda
// doar prin chrome.webview, cu mesajele {type, ...} din design.
import { openSheet } from './sheet.js';
import { openWord } from './word-view.js';

const $ = (id) => document.getElementById(id);
const send = (message) => window.chrome?.webview?.postMessage(JSON.stringify(message));

const tabs = new Map(); // id → { file, dirty, pane, editor, chat, tabEl, reply }
let active = null;
let templates = [];

const activeTab = () => (active ? tabs.get(active) : null);

function setDirty(tab, dirty) {
  if (tab.dirty === dirty) return;
  tab.dirty = dirty;
  tab.tabEl.firstChild.textContent = tab.file.name + (dirty ? ' *' : '');
  send({ type: 'dirty', count: [...tabs.values()].filter((t) => t.dirty).length });
}

function refreshBar() {
  const tab = activeTab();
  const editable = tab && tab.file.kind !== 'pdf';
  $('save').disabled = !editable;
  $('save-as').disabled = !editable;
  $('letterhead').disabled = tab?.file.kind !== 'doc';
  $('image').disabled = tab?.file.kind !== 'doc';
  $('start').hidden = !!tab;
  const notice = tab?.file.notice;
  $('notice').hidden = !notice;
  $('notice').textContent = notice ?? '';
  $('chat').replaceChildren(...(tab ? [tab.chat] : []));
}

function activate(id) {
  active = id;
  for (const [key, tab] of tabs) {
    tab.pane.hidden = key !== id;
    tab.tabEl.classList.toggle('active', key === id);
  }
  refreshBar();
}

async function load(tab) {
  tab.editor?.dispose();
  tab.editor = null;
  tab.pane.replaceChildren();
  const { file } = tab;
  tab.pane.className = `pane ${file.kind}`;
  if (file.kind === 'pdf') {
    const frame = document.createElement('iframe');
    frame.src = file.url;
    tab.pane.append(frame);
    return;
  }
  const payload = await (await fetch(file.dataUrl)).json();
  const onDirty = () => setDirty(tab, true);
  tab.editor = file.kind === 'sheet'
    ? openSheet(tab.pane, payload, onDirty)
    : openWord(tab.pane, payload, { onDirty, onImage: (image) => send({ type: 'image', id: file.id, ...image }) });
}

async function openFile(file) {
  let tab = tabs.get(file.id);
  if (!tab) {
    const tabEl = document.createElement('div');
    tabEl.className = 'tab';
    tabEl.append(document.createElement('span'));
    const close = document.createElement('span');
    close.className = 'close';
    close.textContent = '×';
    tabEl.append(close);
    const pane = document.createElement('div');
    $('content').append(pane);
    const chat = document.createElement('div');
    tab = { file, dirty: false, pane, chat, tabEl, editor: null, reply: null };
    tabs.set(file.id, tab);
    tabEl.addEventListener('click', () => activate(file.id));
    close.addEventListener('click', (event) => { event.stopPropagation(); closeTab(file.id); });
    $('tabs').append(tabEl);
  }
  // An id already shown is the same document read again: its tab is replaced in place.
  tab.file = file;
  tab.tabEl.firstChild.textContent = file.name;
  setDirty(tab, false);
  activate(file.id);
  try { await load(tab); } catch (error) { tab.pane.textContent = `Documentul nu s-a putut arata: ${error.message}`; }
}

function closeTab(id) {
  const tab = tabs.get(id);
  if (tab.dirty && !confirm(`${tab.file.name} are modificari nesalvate. Il inchizi oricum?`)) return;
  send({ type: 'close', id });
  tab.editor?.dispose();
  tab.pane.remove();
  tab.tabEl.remove();
  setDirty(tab, false);
  tabs.delete(id);
  activate(tabs.size > 0 ? [...tabs.keys()].at(-1) : null);
}

function save(saveAs) {
  const tab = activeTab();
  if (!tab?.editor) return;
  const message = { type: 'save', id: tab.file.id, saveAs };
  if (tab.file.kind === 'sheet') message.workbook = tab.editor.snapshot();
  else message.document = tab.editor.model();
  send(message);
}

function popup(menu, items) {
  const open = menu.hidden;
  document.querySelectorAll('.popup').forEach((p) => { p.hidden = true; });
  if (!open) return;
  menu.replaceChildren(...items.map(([label, action]) => {
    const item = document.createElement('div');
    item.textContent = label;
    item.addEventListener('click', () => { menu.hidden = true; action(); });
    return item;
  }));
  menu.hidden = false;
}

function renderStart() {
  $('start-templates').replaceChildren(...[[{ name: 'Document gol' }, null], ...templates.filter((t) => t.home).map((t) => [t, t.id])]
    .map(([template, id]) => {
      const card = document.createElement('div');
      card.className = 'card';
      if (template.color) card.style.setProperty('--brand', template.color);
      card.textContent = template.name;
      card.addEventListener('click', () => send({ type: 'new-doc', template: id }));
      return card;
    }));
}

// ---- the assistant ----

function line(tab, kind, text) {
  const el = document.createElement('div');
  el.className = `msg ${kind}`;
  el.textContent = text;
  tab.chat.append(el);
  tab.chat.scrollTop = tab.chat.scrollHeight;
  return el;
}

function ask() {
  const tab = activeTab();
  const question = $('question').value.trim();
  if (!tab || !question) return;
  line(tab, 'user', question);
  tab.reply = null;
  $('question').value = '';
  send({ type: 'ai-ask', id: tab.file.id, question, context: tab.editor?.selection() ?? '' });
}

function assistantEvent(type, id, data) {
  const tab = tabs.get(id);
  if (!tab) return;
  switch (type) {
    case 'ai-delta':
      tab.reply ??= line(tab, 'ai', '');
      tab.reply.textContent += data.text;
      break;
    case 'ai-tool':
      tab.reply = null;
      tab.tool = line(tab, 'tool', `Unealta ${data.name}…`);
      break;
    case 'ai-tool-done':
      if (tab.tool) { tab.tool.textContent = `Unealta ${data.name}: gata`; tab.tool.title = data.output; }
      break;
    case 'ai-done':
      if (data?.cancelled) line(tab, 'tool', 'Oprit.');
      tab.reply = null;
      break;
    case 'ai-error':
      line(tab, 'error', data.message);
      tab.reply = null;
      break;
  }
}

function runTool({ id, callId, name, input }) {
  const tab = tabs.get(id);
  let output;
  try {
    if (!tab?.editor) throw new Error('Documentul nu mai e deschis.');
    output = String(tab.editor.runTool(name, input ?? {}));
  } catch (error) {
    output = `EROARE: ${error.message}`;
  }
  send({ type: 'ai-tool-result', callId, output });
}

// ---- messages from the host ----

window.chrome?.webview?.addEventListener('message', (event) => {
  const message = typeof event.data === 'string' ? JSON.parse(event.data) : event.data;
  const { type, data } = message;
  switch (type) {
    case 'open-file': openFile(data); break;
    case 'app-info':
      templates = data.templates ?? [];
      $('version').textContent = `SelraRel ${data.version} · ${data.channel}`;
      renderStart();
      break;
    case 'saved': {
      const tab = tabs.get(data.file.id);
      if (!tab) break;
      tab.file = data.file;
      tab.tabEl.firstChild.textContent = data.file.name;
      setDirty(tab, false);
      // Block ids are positions in the saved file, so a Word tab takes the fresh model.
      if (data.file.kind === 'doc') load(tab);
      refreshBar();
      break;
    }
    case 'save-error': alert(`Nu am putut salva documentul:\n\n${data.message}`); break;
    case 'update-ready':
      $('update').firstChild.textContent = `Versiunea ${data.version} e descarcata.`;
      $('update').hidden = false;
      break;
    case 'ai-run-tool': runTool(data); break;
    default:
      if (type.startsWith('ai-')) assistantEvent(type, data.id, data.data);
  }
});

$('open').addEventListener('click', () => send({ type: 'open' }));
$('new').addEventListener('click', () => popup($('new-menu'),
  [['Document gol', () => send({ type: 'new-doc' })], ...templates.map((t) => [t.name, () => send({ type: 'new-doc', template: t.id })])]));
$('save').addEventListener('click', () => save(false));
$('save-as').addEventListener('click', () => save(true));
$('letterhead').addEventListener('click', () => popup($('letterhead-menu'), templates.map((t) => [t.name, () => {
  const tab = activeTab();
  if (tab.dirty && !confirm('Antetul se pune pe fisierul salvat; modificarile nesalvate se pierd. Continui?')) return;
  send({ type: 'letterhead', id: tab.file.id, template: t.id });
}])));
$('image').addEventListener('click', () => $('image-file').click());
$('image-file').addEventListener('change', async (event) => {
  const file = event.target.files[0];
  event.target.value = '';
  if (file) await activeTab()?.editor?.insertImage(file);
});
$('assistant-toggle').addEventListener('click', () => { $('assistant').hidden = !$('assistant').hidden; });
$('ask').addEventListener('click', ask);
$('question').addEventListener('keydown', (event) => { if (event.key === 'Enter' && !event.shiftKey) { event.preventDefault(); ask(); } });
$('stop').addEventListener('click', () => activeTab() && send({ type: 'ai-stop', id: active }));
$('reset').addEventListener('click', () => {
  const tab = activeTab();
  if (!tab) return;
  send({ type: 'ai-reset', id: active });
  tab.chat.replaceChildren();
});
$('restart').addEventListener('click', () => {
  // Actualizarea inchide aplicatia imediat, fara intrebarea de la inchiderea ferestrei.
  const dirty = [...tabs.values()].some((t) => t.dirty);
  if (dirty && !confirm('Unele documente au modificari nesalvate, care se pierd. Repornesti oricum?')) return;
  send({ type: 'apply-update' });
});

refreshBar();
renderStart();
send({ type: 'ready' });
