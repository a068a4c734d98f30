/// <summary>
/// Signature for a function that accepts one log message string.
/// </summary>
public delegate void LoggerFunction(string message);
