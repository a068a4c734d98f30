/// <summary>
/// Signature for a parameterless check that returns true or false.
/// </summary>
public delegate bool CanDoDelegate();
