/*
 * Defines the tool descriptions offered to the AI model and picks a set of them by document kind.
 * Each tool is built once, as a static BetaTool whose input schema is parsed from a JSON object
 * literal. For then returns a subset of these shared instances. Nothing here runs a tool; the
 * definitions only give names, descriptions and argument shapes.
 */
using System.Text.Json;
using Anthropic.Models.Beta.Messages;

namespace SelraRel.Ai;

public static class AiTools
{
    // One tool set per document kind, so the AI is not shown tools that make no sense there.
    public static List<BetaToolUnion> For(string kind)
    {
        // The match is exact and case-sensitive, so a value like "Sheet" or "PDF" falls to the
        // default arm and gets an empty list, meaning no tools. Each call builds a new list, but
        // the BetaTool objects in it are the shared static instances.
        return kind switch
        {
            "sheet" => [Structura, CitesteZona, ScrieZona, PuneFormula, FoaieNoua],
            "doc" => [CitesteParagrafe, InlocuiesteParagraf, InsereazaParagraf, CautaInDocument],
            "pdf" => [RegistruNou],
            _ => [],
        };
    }

#pragma warning disable CA1416
    /// <summary>
    /// The properties text must be a JSON object mapping argument names to schemas; "{}" yields an
    /// empty dictionary. Malformed JSON throws while the static fields initialize, which surfaces
    /// as a TypeInitializationException on first use of AiTools. Required names should match keys
    /// in properties; with none passed, every argument is optional.
    /// </summary>
    private static BetaTool Tool(string name, string description, string properties, params string[] required)
    {
        return new BetaTool
        {
            Name = name,
            Description = description,
            InputSchema = new InputSchema
            {
                Properties = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(properties)!,
                Required = required.ToList(),
            },
        };
    }

    /// <summary>
    /// Takes no arguments, so the schema has no properties and nothing is required.
    /// </summary>
    private static readonly BetaTool Structura = Tool("structura",
        "Da lista foilor din registru, zona folosita de fiecare si primele randuri, ca sa vezi ce coloane exista inainte sa citesti date.",
        "{}");

    /// <summary>
    /// Only zona is required; foaie may be omitted.
    /// </summary>
    private static readonly BetaTool CitesteZona = Tool("citeste_zona",
        "Citeste valorile brute dintr-o zona (nu textul formatat). Intoarce randuri separate cu tab. Maxim 20000 de celule pe apel; pentru mai mult, cere pe bucati.", """
        {
          "zona": {"type":"string","description":"Zona in stil A1, de exemplu B2:F200"},
          "foaie": {"type":"string","description":"Numele foii; implicit foaia activa"}
        }
        """, "zona");

    /// <summary>
    /// Each cell may be a string, number, boolean or null, listed together in one type array. This
    /// lets the model send rows of mixed types.
    /// </summary>
    private static readonly BetaTool ScrieZona = Tool("scrie_zona",
        "Scrie valori intr-o zona. Prima valoare merge in colatul stanga-sus al zonei. Scrierea intra in Undo, deci omul o poate anula.", """
        {
          "zona": {"type":"string","description":"Celula sau zona de start, in stil A1"},
          "valori": {"type":"array","description":"Matrice de randuri; fiecare rand e o lista de valori",
            "items":{"type":"array","items":{"type":["string","number","boolean","null"]}}},
          "foaie": {"type":"string","description":"Numele foii; implicit foaia activa"}
        }
        """, "zona", "valori");

    /// <summary>
    /// Both zona and formula are required, and foaie stays optional as in the other sheet tools.
    /// </summary>
    private static readonly BetaTool PuneFormula = Tool("pune_formula",
        "Pune o formula intr-o celula sau o umple pe o zona (formula se ajusteaza pe randuri/coloane).", """
        {
          "zona": {"type":"string","description":"Celula sau zona, in stil A1"},
          "formula": {"type":"string","description":"Formula, cu semnul egal, de exemplu =SUM(B2:B40)"},
          "foaie": {"type":"string","description":"Numele foii; implicit foaia activa"}
        }
        """, "zona", "formula");

    /// <summary>
    /// Uses the same row-of-cells shape as scrie_zona, but with no description on valori and with a
    /// required sheet name.
    /// </summary>
    private static readonly BetaTool FoaieNoua = Tool("foaie_noua",
        "Adauga o foaie noua in registrul deschis si scrie in ea valorile date (primul rand e de obicei antetul).", """
        {
          "nume": {"type":"string","description":"Numele foii noi"},
          "valori": {"type":"array","items":{"type":"array","items":{"type":["string","number","boolean","null"]}}}
        }
        """, "nume", "valori");

    /// <summary>
    /// No required names are passed, so both bounds are optional. The defaults mentioned in the
    /// descriptions are only text for the model and are not enforced by this schema.
    /// </summary>
    private static readonly BetaTool CitesteParagrafe = Tool("citeste_paragrafe",
        "Citeste paragrafele documentului, numerotate de la 1. Intoarce numarul si textul fiecaruia.", """
        {
          "de_la": {"type":"integer","description":"Primul paragraf (de la 1); implicit 1"},
          "pana_la": {"type":"integer","description":"Ultimul paragraf; implicit de_la + 120"}
        }
        """);

    private static readonly BetaTool InlocuiesteParagraf = Tool("inlocuieste_paragraf",
        "Inlocuieste textul unui paragraf. Formatarea paragrafului se pastreaza; la salvare se rescrie doar acest paragraf in fisier.", """
        {
          "index": {"type":"integer","description":"Numarul paragrafului, ca la citeste_paragrafe"},
          "text": {"type":"string","description":"Textul nou al paragrafului"}
        }
        """, "index", "text");

    /// <summary>
    /// Here 0 is a meaningful value (insert at the start), whereas index in inlocuieste_paragraf
    /// counts from 1.
    /// </summary>
    private static readonly BetaTool InsereazaParagraf = Tool("insereaza_paragraf",
        "Insereaza un paragraf nou dupa un paragraf existent.", """
        {
          "dupa_index": {"type":"integer","description":"Paragraful dupa care se insereaza; 0 = la inceput"},
          "text": {"type":"string","description":"Textul paragrafului nou"}
        }
        """, "dupa_index", "text");

    private static readonly BetaTool CautaInDocument = Tool("cauta_in_document",
        "Gaseste paragrafele care contin un text. Foloseste-o pe documente lungi, ca sa nu citesti tot documentul.", """
        { "text": {"type":"string","description":"Textul căutat, fara diacritice daca nu ești sigur"} }
        """, "text");

    private static readonly BetaTool CitestePagini = Tool("citeste_pagini",
        "Da textul unor pagini din PDF-ul deschis, asa cum il vede vizualizatorul. Il ai deja pe tot ca document atasat; asta e util cand vrei textul exact al unei pagini.", """
        {
          "de_la": {"type":"integer","description":"Prima pagina (de la 1)"},
          "pana_la": {"type":"integer","description":"Ultima pagina"}
        }
        """, "de_la");

    /// <summary>
    /// This is the only tool in the pdf set. It has the same nume and valori shape as foaie_noua,
    /// and both arguments are required.
    /// </summary>
    private static readonly BetaTool RegistruNou = Tool("registru_nou",
        "Deschide o foaie de calcul noua si scrie in ea valorile date. Asa se scoate un tabel din PDF intr-un fisier pe care omul il poate salva ca xlsx.", """
        {
          "nume": {"type":"string","description":"Numele documentului nou"},
          "valori": {"type":"array","items":{"type":"array","items":{"type":["string","number","boolean","null"]}}}
        }
        """, "nume", "valori");
#pragma warning restore CA1416
}
