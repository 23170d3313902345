/*
 * Plain data classes that mirror the encyclopedia json. The document holds rubrics, a rubric holds
 * pages, a page holds blocks, and a table block holds columns and rows of cells. Strings and lists
 * start out empty, so a property missing from the json yields "" or an empty list rather than
 * null. The exceptions are the cell's Image, Genre and Groupes, which stay null when absent.
 */
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>L'encyclopedie telle que le site la sert.</summary>
public sealed class WikiDocument
{
    public List<WikiRubrique> Rubriques { get; set; } = new();
}

public sealed class WikiRubrique
{
    public string Cle { get; set; } = string.Empty;
    public string Titre { get; set; } = string.Empty;
    public List<WikiPage> Pages { get; set; } = new();
}

public sealed class WikiPage
{
    public string Cle { get; set; } = string.Empty;
    public string Titre { get; set; } = string.Empty;
    public string Image { get; set; } = string.Empty;
    public List<WikiBloc> Blocs { get; set; } = new();
}

public sealed class WikiBloc
{
    /// <summary>
    /// A free string, so an unrecognised block type still deserializes.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string Texte { get; set; } = string.Empty;
    public List<string> Elements { get; set; } = new();
    public List<WikiColonne> Colonnes { get; set; } = new();
    /// <summary>
    /// Each inner list is one row of cells, read alongside Colonnes; nothing here makes row lengths
    /// match the column count.
    /// </summary>
    public List<List<WikiCellule>> Lignes { get; set; } = new();
}

public sealed class WikiColonne
{
    public string Titre { get; set; } = string.Empty;
    public bool Centre { get; set; }
}

public sealed class WikiCellule
{
    public string Texte { get; set; } = string.Empty;
    public string? Image { get; set; }

    public string? Genre { get; set; }

    public List<string>? Groupes { get; set; }
}
