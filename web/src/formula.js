// Adresele A1 si mutarea referintelor relative dintr-o formula, fara Univer, ca sa poata fi testate.

export const columnIndex = (letters) => [...letters.toUpperCase()].reduce((n, ch) => n * 26 + ch.charCodeAt(0) - 64, 0) - 1;

export const columnLetters = (index) => {
  let letters = '';
  for (let n = index + 1; n > 0; n = Math.floor((n - 1) / 26)) letters = String.fromCharCode(65 + ((n - 1) % 26)) + letters;
  return letters;
};

/** "B2:D10" (or "B2") as zero-based bounds. */
export function parseRange(a1) {
  const match = /^\s*\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?\s*$/.exec(a1 ?? '');
  if (!match) throw new Error(`Zona „${a1}” nu e in stil A1 (de exemplu B2:F20).`);
  const [, c1, r1, c2 = c1, r2 = r1] = match;
  const rows = [Number(r1) - 1, Number(r2) - 1];
  const columns = [columnIndex(c1), columnIndex(c2)];
  return { row: Math.min(...rows), column: Math.min(...columns), lastRow: Math.max(...rows), lastColumn: Math.max(...columns) };
}

/**
 * The formula as it reads dr rows and dc columns further on: relative references move, those
 * marked with $ stay. Text in quotes and function names (LOG10() are left alone.
 */
export function shiftFormula(formula, dr, dc) {
  return formula.replace(/"[^"]*"|'[^']*'!|(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![\w(])/g, (whole, colAbs, col, rowAbs, row, at, all) => {
    if (col === undefined || /[\w.]/.test(all[at - 1] ?? '')) return whole;
    const column = colAbs ? col : columnLetters(columnIndex(col) + dc);
    const line = rowAbs ? row : String(Number(row) + dr);
    return `${colAbs}${column}${rowAbs}${line}`;
  });
}
