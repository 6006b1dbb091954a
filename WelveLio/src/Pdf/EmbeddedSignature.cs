namespace WelveLio.Pdf;

/// <summary>A signature found in the file by <see cref="ExistingSignatures"/>, without verifying it.</summary>
public sealed record EmbeddedSignature(string Id, string Name, SignatureStatus Status, int Page);
