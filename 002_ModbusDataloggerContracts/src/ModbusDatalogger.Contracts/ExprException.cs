namespace ModbusDatalogger.Contracts;

/// <summary>
/// Exception raised by the calculation expression engine.
/// Carries a human-readable message and the character position in the
/// source expression where the problem was detected.
/// </summary>
public sealed class ExprException : Exception
{
    /// <summary>Zero-based character index of the error in the original
    /// expression string.</summary>
    public int Position { get; }

    /// <param name="message">Human-readable error description.</param>
    /// <param name="position">Character index of the offending token or operator.</param>
    public ExprException(string message, int position)
        : base(message)
    {
        Position = position;
    }
}
