/*
 * Holds the state of a Blazor page at /scada3d/edit, open only to Admin and Operator roles and
 * shown in the engineering layout: JavaScript interop handles, a timer, alert and dialog flags,
 * model-node list state and a picked device-tag pair.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

[Authorize(Roles = "Admin,Operator")]
[Layout(typeof(EngineeringLayout))]
[Route("/scada3d/edit")]
public partial class Scada3dBuilder : ComponentBase, IAsyncDisposable
{
    int _pickKey;
    IJSObjectReference? Mod;
    DotNetObjectReference<Scada3dBuilder>? Ref;
    /// <summary>
    /// A System.Threading.Timer fires its callback on a thread-pool thread, not on the component's
    /// render thread.
    /// </summary>
    System.Threading.Timer? _poll;
    ElementReference _vpRef;
    int CurrentId;
    string? Alert;
    bool AlertOk, Saving, _dirty, _xray, _showHistory, _confirmDelete, _arrayOpen, _keepMenu;
    double _arrDz;
    string? _menu;
    const int NodeListMax = 300;
    List<ModelNode>? _nodes;
    string? _nodesFor;
    string? _nodesError;
    int? _nodesAsset;
    bool _nodesLoading;

    (string Device, string Tag)? _pick;
}
