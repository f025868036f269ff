using System.Threading;

namespace ModbusDatalogger.Server.Scripting;

/// <summary>
/// The single persistent engine state. Holds the current script session until it is reset.
/// </summary>
public sealed class PersistentEngine
{
  public PersistentEngine(CancellationToken cancel)
  {
    Cancel = cancel;
  }

  /// <summary>Cancelled on shutdown.</summary>
  public CancellationToken Cancel { get; }

  internal ScriptSession? Session { get; set; }

  public bool IsCreated => Session is not null;


  /// <summary>Drop the session.</summary>
  public void Reset() => Session = null;
}
