/*
 * Declares the state of a partial Blazor page component served at /hmi/edit, open only to users in
 * the Admin or Operator role and drawn inside EngineeringLayout; since the class is partial, these
 * private fields are shared with its other parts, and it must implement disposal asynchronously.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using System.Text.Json;

namespace ModbusDatalogger.Client.Pages;

[Authorize(Roles = "Admin,Operator")]
[Layout(typeof(EngineeringLayout))]
[Route("/hmi/edit")]
public partial class HmiBuilder : ComponentBase, IAsyncDisposable
{
    private int _pickKey = 0;

    private HmiScreen? Current;
    private HmiWidget? Selected;

    /// <summary>
    /// Zoom bounds given as a scale factor, from 0.1 up to 2.0.
    /// </summary>
    private const double ZoomMin = 0.1, ZoomMax = 2.0;

    private bool _liveOn = false;
    private bool _grey = false;
    private bool Saving = false;
    private string? Alert = null;
    private bool AlertOk = false;
    private string? _bottom;
    private bool _showHistory;
    private bool _confirmDelete;

    private ElementReference _canvasRef;

    private ElementReference _rootRef;

    /// <summary>
    /// JavaScript interop handles; both start as null until assigned.
    /// </summary>
    private IJSObjectReference? _jsMod;
    private IJSObjectReference? _cursorTracker;

    private string? _mode;
    private double _startX;
    private double _startY;
    private double _origX;
    private double _origY;
    private double _origW;
    private double _origH;
    private bool _dragMoved;
    /// <summary>
    /// Nullable tuple of two corner points, X1,Y1 and X2,Y2; null means no rectangle is set.
    /// </summary>
    private (double X1, double Y1, double X2, double Y2)? _marquee;
    private bool _marqueeAdd;
    /// <summary>
    /// Size limit of 10.0 shared by the class's other parts.
    /// </summary>
    private const double MinSize = 10.0;
    private (string Type, string Data)? _dragNew;
    private string? _clip;
    private string? _savedJson;
    private bool _dirtyCache;
    private bool _skipNextRender;
    private string? _lastJson;
    private string? _menu;
    private bool _keepMenu = false;
    private bool _liveRenderQueued;
    private bool _finding;
    private List<FindHit>? _findResults;
    private string? _pendingSelectId;
    private bool ShowRetag;
    private string? _problemsFor;
}
