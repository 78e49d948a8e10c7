// Un tab de foaie de calcul: un registru Univer facut din payload-ul gazdei, si uneltele asistentului
// pe el, prin API-ul facade, ca scrierile sa intre in Undo-ul lui Univer.
import { createUniver, LocaleType, mergeLocales } from '@univerjs/presets';
import { UniverSheetsCorePreset } from '@univerjs/preset-sheets-core';
import sheetsCoreEnUS from '@univerjs/preset-sheets-core/locales/en-US';
import '@univerjs/preset-sheets-core/lib/index.css';
import { columnLetters, parseRange, shiftFormula } from './formula.js';

const MaxCells = 20000;

/** Commands that change the workbook, as opposed to moving around in it. */
const isEdit = (event) => event.type === 0 && event.id.startsWith('sheet.command.') && !/activ|select|scroll|zoom|freeze-view/.test(event.id);

export function openSheet(container, data, onDirty) {
  const { univer, univerAPI } = createUniver({
    locale: LocaleType.EN_US,
    locales: { [LocaleType.EN_US]: mergeLocales(sheetsCoreEnUS) },
    presets: [UniverSheetsCorePreset({ container })],
  });
  const workbook = univerAPI.createWorkbook(data);
  const listener = univerAPI.addEvent(univerAPI.Event.CommandExecuted, (event) => { if (isEdit(event)) onDirty(); });

  return {
    snapshot: () => workbook.save(),
    selection() {
      const range = workbook.getActiveRange();
      if (!range) return '';
      return `Foaia ${range.getSheetName()}, selectia ${range.getA1Notation()}:\n${table(range.getValues().slice(0, 200))}`;
    },
    runTool: (name, input) => runSheetTool(workbook, name, input),
    dispose() { listener.dispose(); univer.dispose(); },
  };
}

const table = (values) => values.map((row) => row.map((v) => (v ?? '')).join('\t')).join('\n');

/** Rows of unequal length become a rectangle, padded with empty cells. */
const rectangle = (rows) => {
  if (!Array.isArray(rows) || rows.length === 0) throw new Error('valori trebuie sa fie o lista de randuri.');
  const width = Math.max(...rows.map((r) => r.length), 1);
  return rows.map((r) => Array.from({ length: width }, (_, i) => r[i] ?? null));
};

function sheetOf(workbook, name) {
  if (!name) return workbook.getActiveSheet();
  return workbook.getSheetByName(name) ?? (() => { throw new Error(`Nu exista foaia „${name}”.`); })();
}

export function runSheetTool(workbook, name, input) {
  switch (name) {
    case 'structura':
      return workbook.getSheets().map((sheet) => {
        const lastRow = sheet.getLastRow();
        const lastColumn = sheet.getLastColumn();
        if (lastRow < 0 || lastColumn < 0) return `Foaia „${sheet.getSheetName()}”: goala.`;
        const head = sheet.getRange(0, 0, Math.min(5, lastRow + 1), lastColumn + 1).getValues();
        return `Foaia „${sheet.getSheetName()}”: zona folosita A1:${columnLetters(lastColumn)}${lastRow + 1}\n${table(head)}`;
      }).join('\n\n');
    case 'citeste_zona': {
      const b = parseRange(input.zona);
      const rows = b.lastRow - b.row + 1;
      const columns = b.lastColumn - b.column + 1;
      if (rows * columns > MaxCells) throw new Error(`Zona are ${rows * columns} celule; se citesc cel mult ${MaxCells} pe apel.`);
      return table(sheetOf(workbook, input.foaie).getRange(b.row, b.column, rows, columns).getValues());
    }
    case 'scrie_zona': {
      const b = parseRange(input.zona);
      const values = rectangle(input.valori);
      sheetOf(workbook, input.foaie).getRange(b.row, b.column, values.length, values[0].length).setValues(values);
      return `Am scris ${values.length} randuri de la ${input.zona.split(':')[0]}.`;
    }
    case 'pune_formula': {
      const b = parseRange(input.zona);
      const formula = String(input.formula ?? '').trim();
      const base = formula.startsWith('=') ? formula : `=${formula}`;
      const rows = b.lastRow - b.row + 1;
      const columns = b.lastColumn - b.column + 1;
      // Each cell gets the formula as it reads from that cell, as when it is filled by hand.
      const formulas = Array.from({ length: rows }, (_, r) => Array.from({ length: columns }, (_, c) => shiftFormula(base, r, c)));
      sheetOf(workbook, input.foaie).getRange(b.row, b.column, rows, columns).setFormulas(formulas);
      return `Am pus formula pe ${input.zona}.`;
    }
    case 'foaie_noua': {
      const title = String(input.nume ?? '').trim();
      if (!title) throw new Error('Foaia noua are nevoie de un nume.');
      if (workbook.getSheetByName(title)) throw new Error(`Foaia „${title}” exista deja.`);
      const values = rectangle(input.valori);
      workbook.insertSheet(title).getRange(0, 0, values.length, values[0].length).setValues(values);
      return `Am adaugat foaia „${title}” cu ${values.length} randuri.`;
    }
    default:
      throw new Error(`Unealta ${name} nu merge pe o foaie de calcul.`);
  }
}
