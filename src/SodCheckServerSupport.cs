using System;
using System.Collections.Generic;

/// <summary>
/// Tags hold the keyColumns values used by FindByTag; the other fields default to empty text and
/// "Check" when a value is absent from the file.
/// </summary>
internal sealed class ResourceItem {
    public List<string> Tags = new List<string>();
    public string Name = string.Empty;
    public string Summary = string.Empty;
    public string Detail = string.Empty;
    public string Kind = "Check";
}

internal sealed class Snapshot {
    public string Title;
    public DateTime Created;
    public readonly List<ServiceOptions> Items = new List<ServiceOptions>();
}

internal sealed class ServiceOptions {
}

internal sealed class Options {
    public string Name;
    public string Title;
    public string Author;
    public string Publisher;
    public string Language;
    public bool IsPublished;
    public string Url;
    public string Path;
    public string Notes;
    public string Status;
    public string Category;
    public string Start;
}

internal sealed class Transaction {
    public string Code;
    public string Description;
    public string Category;
    public string Owner;
    public string Currency;
    public decimal Amount;
    public bool IsActive;
    public bool IsDeleted;
    public string Comment;
    public string Reference;
}
