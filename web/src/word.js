// Modelul unui document Word, asa cum il trimite gazda (DocDocument), si editarile pe el.
// Fara DOM: editorul (word-view.js) si uneltele asistentului lucreaza amandoua prin functiile de aici.

/** A run that the text editor never touches: drawings, fields, objects, breaks, new pictures. */
export const isSpecial = (run) => !!(run.opaque || run.newImage || run.break);

export const textOf = (block) => (block.runs ?? []).map((r) => (isSpecial(r) ? '' : r.text ?? '')).join('');

/** The paragraphs of the body in reading order, table cells row by row, each with its container. */
export function paragraphs(blocks, into = []) {
  for (let i = 0; i < blocks.length; i++) {
    const block = blocks[i];
    if (block.kind === 'table') {
      for (const row of block.rows ?? []) for (const cell of row) paragraphs(cell.blocks, into);
    } else into.push({ block, container: blocks });
  }
  return into;
}

/** A new paragraph with the paragraph formatting of another; the empty id tells the host it is new. */
export function newParagraphLike(block, runs) {
  const { id, runs: _r, gridLine, listId, listStart, listText, toc, pageBreakBefore, ...format } = block;
  return { ...format, id: '', kind: 'p', runs: runs.length > 0 ? runs : [{ ...textFormat(block), text: '' }] };
}

/** The formatting of the first text run, for text that arrives where there is none. */
const textFormat = (block) => {
  const { text, ...format } = (block.runs ?? []).find((r) => !isSpecial(r)) ?? {};
  return format;
};

/** A paragraph keeps at least one text run, so the caret has somewhere to go. */
const withText = (runs, block) => (runs.some((r) => !isSpecial(r)) ? runs : [...runs, { ...textFormat(block), text: '' }]);

/**
 * Splits runs at a text offset: the runs before it and the runs from it on. A special run at the
 * offset goes with the second part, so it follows the caret.
 */
export function splitRuns(runs, offset) {
  const before = [];
  const after = [];
  let at = 0;
  for (const run of runs ?? []) {
    if (isSpecial(run)) { (at < offset ? before : after).push(run); continue; }
    const value = run.text ?? '';
    if (at + value.length <= offset) before.push(run);
    else if (at >= offset) after.push(run);
    else {
      before.push({ ...run, text: value.slice(0, offset - at) });
      after.push({ ...run, text: value.slice(offset - at) });
    }
    at += value.length;
  }
  return [before, after];
}

/**
 * Puts new text into a paragraph without losing its formatting: the common start and end stay in
 * their runs, the changed middle goes into the run where the change begins. Special runs stay
 * where they are.
 */
export function setText(block, text) {
  const old = textOf(block);
  if (old === text) return;
  let start = 0;
  while (start < old.length && start < text.length && old[start] === text[start]) start++;
  let end = 0;
  while (end < old.length - start && end < text.length - start && old[old.length - 1 - end] === text[text.length - 1 - end]) end++;
  const inserted = text.slice(start, text.length - end);
  const removeTo = old.length - end;

  const runs = [];
  let at = 0;
  let placed = inserted.length === 0;
  for (const run of block.runs ?? []) {
    if (isSpecial(run)) { runs.push(run); continue; }
    const value = run.text ?? '';
    const from = at;
    const to = at + value.length;
    at = to;
    // The inserted text lands in the first run that holds the change's start (or ends right at it).
    let next = value.slice(0, Math.max(0, Math.min(value.length, start - from)));
    if (!placed && start >= from && start <= to) { next += inserted; placed = true; }
    next += value.slice(Math.max(0, Math.min(value.length, removeTo - from)));
    if (next.length > 0 || value.length === 0) runs.push({ ...run, text: next });
  }
  if (!placed) runs.push({ ...textFormat(block), text: inserted });
  block.runs = withText(runs, block);
}

/** Enter: the paragraph splits at the offset; the second half is a new block after it. */
export function splitBlock(container, index, offset) {
  const block = container[index];
  const [before, after] = splitRuns(block.runs, offset);
  block.runs = withText(before, block);
  const created = newParagraphLike(block, after);
  container.splice(index + 1, 0, created);
  return created;
}

/** Backspace at a paragraph's start: it joins the paragraph before; returns the caret's offset there. */
export function joinBlock(container, index) {
  if (index <= 0 || container[index - 1].kind === 'table' || container[index].kind === 'table') return null;
  const previous = container[index - 1];
  const offset = textOf(previous).length;
  const keep = (previous.runs ?? []).filter((r) => isSpecial(r) || r.text !== '');
  const moved = (container[index].runs ?? []).filter((r) => isSpecial(r) || r.text !== '');
  previous.runs = withText([...keep, ...moved], container[index]);
  container.splice(index, 1);
  return offset;
}

/** Lowercase, without diacritics: "Ștefan" and "stefan" are the same word to the search. */
const fold = (text) => text.normalize('NFD').replace(/\p{M}/gu, '').toLowerCase();

const number = (value, name) => {
  if (!Number.isInteger(value)) throw new Error(`${name} trebuie sa fie un numar intreg.`);
  return value;
};

/** The assistant's four Word tools, on the live model. Paragraphs are numbered from 1. */
export function runWordTool(doc, name, input) {
  const list = paragraphs(doc.blocks);
  const at = (index) => {
    if (!Number.isInteger(index) || index < 1 || index > list.length) throw new Error(`Nu exista paragraful ${index}; documentul are ${list.length}.`);
    return list[index - 1];
  };
  const line = (entry) => `${list.indexOf(entry) + 1}: ${textOf(entry.block)}`;
  switch (name) {
    case 'citeste_paragrafe': {
      const from = input.de_la === undefined ? 1 : number(input.de_la, 'de_la');
      const to = Math.min(list.length, input.pana_la === undefined ? from + 120 : number(input.pana_la, 'pana_la'));
      const lines = list.slice(Math.max(0, from - 1), to).map(line);
      return lines.length > 0 ? lines.join('\n') : `Documentul are ${list.length} paragrafe.`;
    }
    case 'inlocuieste_paragraf': {
      const entry = at(input.index);
      setText(entry.block, String(input.text ?? ''));
      return `Paragraful ${input.index} a fost inlocuit.`;
    }
    case 'insereaza_paragraf': {
      const after = number(input.dupa_index, 'dupa_index');
      const text = String(input.text ?? '');
      if (after === 0) {
        const first = list[0]?.block ?? { kind: 'p', runs: [] };
        doc.blocks.splice(0, 0, newParagraphLike(first, [{ ...textFormat(first), text }]));
      } else {
        const { block, container } = at(after);
        container.splice(container.indexOf(block) + 1, 0, newParagraphLike(block, [{ ...textFormat(block), text }]));
      }
      return `Am inserat paragraful ${after + 1}.`;
    }
    case 'cauta_in_document': {
      const wanted = fold(String(input.text ?? ''));
      if (!wanted) throw new Error('Textul cautat e gol.');
      const found = list.filter((entry) => fold(textOf(entry.block)).includes(wanted)).map(line);
      return found.length > 0 ? found.join('\n') : `Niciun paragraf nu contine „${input.text}”.`;
    }
    default:
      throw new Error(`Unealta ${name} nu merge pe un document Word.`);
  }
}
