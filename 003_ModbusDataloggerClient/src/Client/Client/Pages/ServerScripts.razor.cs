/*
 * Declares the fields that hold the scripts page's state: editing, console, revision-history
 * drawer and dialogs, plus the component, element and JavaScript object references the page's
 * methods share.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Admin "Server Scripts" workspace: server-side scripts with an editor,
/// a console, a test run, a revision history and a publish step.
/// </summary>
[Authorize(Roles = "Admin,Operator")]
[Layout(typeof(EngineeringLayout))]
[Route("/engineering/scripts")]
public partial class ServerScripts : ComponentBase, IAsyncDisposable
{
    /// <summary>Ring bound for the console.</summary>
    private const int MaxConsoleLines = 1500;

    private bool _isAdmin, _esign, _saving, _testing;
    /// <summary>
    /// Each operation (load, save, test, event) has its own nullable error text.
    /// </summary>
    private string? _loadError, _saveError, _testError, _eventError;
    private string? _toast; private int _toastSeq;
    private int _pickKey, _docKey;

    private ScriptSettingsDto? _settings;
    private ScriptDto? _draft;
    /// <summary>
    /// The null-forgiving default! lets this non-nullable field compile before the component
    /// reference is assigned.
    /// </summary>
    private CodeEditor _editor = default!;
    private bool _newMenuOpen, _eventOpen;

    // Console
    private ScriptRunResult? _testResult;
    private long _after;
    private bool _paused, _consoleCollapsed, _consoleTall;
    private ElementReference _logEl;
    private string _logElId = "srv-scr-log";

    // History drawer
    private bool _historyOpen, _revLoading, _revPreviewLoading, _focusHistory;
    /// <summary>
    /// Null and an empty list are different states: the list may not be loaded yet, or there may be
    /// no revisions.
    /// </summary>
    private List<RevisionSummary>? _revisions;
    private string? _revError;
    private RevisionDoc? _revPreview;
    private ElementReference _historyEl;

    // Dialogs.
    private DialogSpec? _dlg;
    private bool _dlgBusy;
    private string? _dlgError;
    /// <summary>
    /// Like the editor field, initialised with default! to silence nullable warnings until the
    /// reference is set.
    /// </summary>
    private ConfirmDialog _confirm = default!;
    /// <summary>
    /// Nullable, so code using this JavaScript object has to allow for it not being set.
    /// </summary>
    private IJSObjectReference? _mod;
}
