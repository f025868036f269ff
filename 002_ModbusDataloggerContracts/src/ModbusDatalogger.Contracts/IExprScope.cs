namespace ModbusDatalogger.Contracts;

/// <summary>What the expression evaluator runs against.</summary>
public interface IExprScope
{
    /// <summary>tag:: read → the tag's live scaled value.</summary>
    bool TryTag(string name, out double value);
    /// <summary>tag:: read → the tag's quality.</summary>
    string Quality(string name);
    /// <summary>param:: read → literal device param.</summary>
    string Param(string name);
    /// <summary>var:: read → a temporary variable's value.</summary>
    object Var(string name);
    DateTime Now { get; }
}
