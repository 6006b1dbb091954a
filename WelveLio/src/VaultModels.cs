/*
 * Two small enums: vault node kinds and vault crypto error categories.
 */
namespace WelveLio;

public enum VaultNodeKind { Folder, File }

public enum VaultCryptoError { Corrupt, WrongKey, BadCode }
