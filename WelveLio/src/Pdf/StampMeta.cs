namespace WelveLio.Pdf;

/// <summary>Damgada gösterilen imza nedeni ve yeri.</summary>
public readonly record struct StampMeta(string Reason, string Location)
{
    /// <summary>Boş olmayan alanlar, aralarında ayraçla tek satırda.</summary>
    public string Line => string.Join("  ·  ", new[] { Reason, Location }.Where(s => s.Length > 0));

    /// <summary>
    /// Use Empty rather than default, because Line reads each string's Length and null fields
    /// throw.
    /// </summary>
    public static StampMeta Empty { get; } = new StampMeta("", "");
}
