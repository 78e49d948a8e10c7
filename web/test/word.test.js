import { test } from 'node:test';
import assert from 'node:assert/strict';
import { joinBlock, paragraphs, runWordTool, setText, splitBlock, textOf } from '../src/word.js';

const bold = { text: 'Gros ', bold: true };
const italic = { text: 'inclinat', italic: true };
const picture = { text: '', opaque: '<w:r/>', preview: 'poza' };

const sample = () => ({
  blocks: [
    { id: 'p0', kind: 'p', style: 'Heading1', runs: [{ text: 'Titlu' }] },
    { id: 'p1', kind: 'p', align: 'center', runs: [{ ...bold }, { ...picture }, { ...italic }] },
    { id: 'p2', kind: 'table', rows: [[{ blocks: [{ id: 'p2.0.0.0', kind: 'p', runs: [{ text: 'Ștefan și Ţara' }] }] }]] },
    { id: 'p3', kind: 'p', runs: [{ text: 'Sfarsit' }] },
  ],
});

test('Enter splits a paragraph into a new block with an empty id and the same formatting', () => {
  const doc = sample();
  const created = splitBlock(doc.blocks, 1, 2);

  assert.deepEqual(doc.blocks[1].runs, [{ text: 'Gr', bold: true }]);
  assert.equal(created.id, '');
  assert.equal(created.align, 'center');
  assert.deepEqual(created.runs, [{ text: 'os ', bold: true }, picture, italic]);
  assert.equal(doc.blocks[2], created);
});

test('Backspace at the start joins a paragraph to the one before, and never into a table', () => {
  const doc = sample();
  splitBlock(doc.blocks, 1, 5);

  assert.equal(joinBlock(doc.blocks, 2), 5);
  assert.equal(textOf(doc.blocks[1]), 'Gros inclinat');
  assert.deepEqual(doc.blocks[1].runs, [bold, picture, italic]);
  assert.equal(doc.blocks[1].id, 'p1');
  assert.equal(joinBlock(doc.blocks, 3), null);
  assert.equal(joinBlock(doc.blocks, 0), null);
});

test('An edit goes back into the runs it touched, keeping their formatting and the special runs', () => {
  const block = sample().blocks[1];

  setText(block, 'Gros foarte inclinat');
  assert.deepEqual(block.runs, [{ text: 'Gros foarte ', bold: true }, picture, italic]);

  setText(block, 'Gros clinat');
  assert.deepEqual(block.runs, [{ text: 'Gros ', bold: true }, picture, { text: 'clinat', italic: true }]);

  setText(block, '');
  assert.deepEqual(block.runs, [picture, { text: '', bold: true }]);
});

test('Paragraphs are numbered from 1 in reading order, through table cells', () => {
  const doc = sample();
  assert.deepEqual(paragraphs(doc.blocks).map((p) => textOf(p.block)), ['Titlu', 'Gros inclinat', 'Ștefan și Ţara', 'Sfarsit']);
  assert.equal(runWordTool(doc, 'citeste_paragrafe', { de_la: 2, pana_la: 3 }), '2: Gros inclinat\n3: Ștefan și Ţara');
  assert.equal(runWordTool(doc, 'citeste_paragrafe', {}).split('\n').length, 4);
});

test('Replacing a paragraph keeps its formatting; a missing one is an error', () => {
  const doc = sample();
  runWordTool(doc, 'inlocuieste_paragraf', { index: 3, text: 'Maria si Ion' });

  assert.equal(textOf(doc.blocks[2].rows[0][0].blocks[0]), 'Maria si Ion');
  assert.equal(doc.blocks[2].rows[0][0].blocks[0].id, 'p2.0.0.0');
  assert.throws(() => runWordTool(doc, 'inlocuieste_paragraf', { index: 9, text: 'x' }), /Nu exista paragraful 9/);
});

test('Inserting after a paragraph adds a new block in its container, and 0 inserts at the start', () => {
  const doc = sample();
  runWordTool(doc, 'insereaza_paragraf', { dupa_index: 3, text: 'In celula' });
  runWordTool(doc, 'insereaza_paragraf', { dupa_index: 0, text: 'Primul' });

  const cell = doc.blocks[3].rows[0][0].blocks;
  assert.deepEqual(cell.map(textOf), ['Ștefan și Ţara', 'In celula']);
  assert.equal(cell[1].id, '');
  assert.equal(textOf(doc.blocks[0]), 'Primul');
  assert.equal(doc.blocks[0].style, 'Heading1');
  assert.equal(runWordTool(doc, 'citeste_paragrafe', { de_la: 1, pana_la: 1 }), '1: Primul');
});

test('The search ignores case and diacritics', () => {
  const doc = sample();
  assert.equal(runWordTool(doc, 'cauta_in_document', { text: 'STEFAN SI tara' }), '3: Ștefan și Ţara');
  assert.match(runWordTool(doc, 'cauta_in_document', { text: 'absent' }), /Niciun paragraf/);
});
