/*
 * Holds the data passed into PDF signing: where a signature goes, detected signature spots, and a
 * full signing request. SignMode's static factories fill only the members each kind uses, and
 * SignRequest's ToString masks the PIN.
 */
namespace WelveLio.Pdf;

public enum SignModeKind
{
    /// <summary>
    /// Values are set explicitly, so reordering the members does not change them; a default
    /// SignMode has Kind 0, which matches no named member.
    /// </summary>
    Placed = 1,
    Automatic = 2,
    Invisible = 4,
    Field = 3,
}

/// <summary>
/// What to sign and where. Immutable value type; no public mutable fields.
/// </summary>
public readonly record struct SignMode
{
    public SignMode(SignModeKind Kind, int Page = 0, StampRect? Rect = null, string? FieldName = null)
    { this.Kind = Kind; this.Page = Page; this.Rect = Rect; this.FieldName = FieldName; }

    public SignModeKind Kind { get; init; }
    public int Page { get; init; }               // used by Placed
    public StampRect? Rect { get; init; }        // used by Placed; null for auto/invisible/field
    public string? FieldName { get; init; }      // used by Field

    /// <summary>
    /// Each factory leaves unrelated members at their defaults: Page is 0, and Rect and FieldName
    /// are null.
    /// </summary>
    public static SignMode Automatic => new(SignModeKind.Automatic);
    public static SignMode Invisible => new(SignModeKind.Invisible);
    public static SignMode Placed(int page, StampRect rect) => new(SignModeKind.Placed, Page: page, Rect: rect);
    public static SignMode Field(string name) => new(SignModeKind.Field, FieldName: name);

    /// <summary>
    /// Lets callers write var (kind, page, rect, name) = mode, with the parts in this order.
    /// </summary>
    public void Deconstruct(out SignModeKind Kind, out int Page, out StampRect? Rect, out string? FieldName)
    { Kind = this.Kind; Page = this.Page; Rect = this.Rect; FieldName = this.FieldName; }
}

/// <summary>One envelope-detected signature spot. Pure data.</summary>
public sealed record EnvelopeField(string Name, int Page, StampRect Rect);

public sealed record SignRequest(
    string SourcePath,                 // source PDF path
    SignMode Mode,
    SigningIdentity Identity,
    string Pin,
    StampMeta Meta,
    string? Suffix,
    StampTheme Theme,
    string? DestinationPath = null,    // explicit save target
    TimestampPolicy Timestamp = TimestampPolicy.None)
{
    /// <summary>
    /// The record's ToString calls this to list members; the PIN is written as *** so ToString
    /// output never contains it, and returning true tells ToString that members were appended.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws instead of overflowing the stack when nested member ToString calls run too deep.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("SourcePath = ").Append(SourcePath);
        builder.Append(", Mode = ").Append(Mode.ToString());
        builder.Append(", Identity = ").Append((object?)Identity);
        builder.Append(", Pin = ***");
        builder.Append(", Meta = ").Append(Meta.ToString());
        builder.Append(", Suffix = ").Append(Suffix);
        builder.Append(", Theme = ").Append(Theme.ToString());
        builder.Append(", DestinationPath = ").Append(DestinationPath);
        builder.Append(", Timestamp = ").Append(Timestamp.ToString());
        return true;
    }
}
