/// <summary>
/// Immutable pair of a Char and a Value, with record value equality.
/// </summary>
internal record CharBytePair<TChar, TValue>(TChar Char, TValue Value);
