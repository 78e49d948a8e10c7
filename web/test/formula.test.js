import { test } from 'node:test';
import assert from 'node:assert/strict';
import { parseRange, shiftFormula } from '../src/formula.js';

test('A filled formula moves its relative references and keeps the absolute ones, strings and functions', () => {
  assert.equal(shiftFormula('=SUM(B2:B40)*$C$1+C$2+$D3', 2, 1), '=SUM(C4:C42)*$C$1+D$2+$D5');
  assert.equal(shiftFormula('=LOG10(A1)&"A1"', 1, 0), '=LOG10(A2)&"A1"');
  assert.equal(shiftFormula("='Foaie 2'!A1", 0, 2), "='Foaie 2'!C1");
});

test('A1 zones parse to zero-based bounds in either order, and nonsense is refused', () => {
  assert.deepEqual(parseRange('B2:D10'), { row: 1, column: 1, lastRow: 9, lastColumn: 3 });
  assert.deepEqual(parseRange('AA5'), { row: 4, column: 26, lastRow: 4, lastColumn: 26 });
  assert.deepEqual(parseRange('D10:B2'), { row: 1, column: 1, lastRow: 9, lastColumn: 3 });
  assert.throws(() => parseRange('foaie'), /nu e in stil A1/);
});
