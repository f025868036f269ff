/*
 * Renders the interop settings page straight into a RenderTreeBuilder as three cards: a Modbus TCP
 * server with an editable register map, an OPC UA server, and a historian-forwarder list with an
 * inline editor. OnInitializedAsync loads the interop config, a filtered tag catalog and the
 * forwarder list through ApiClient. If the config cannot be loaded, only a message card is drawn
 * and no polling starts. Edits change _cfg, or a copy of a forwarder held in _edit, in place
 * through binder callbacks, and reach the server only on an explicit save. A five-second timer
 * refreshes server status and forwarder results without overwriting unsaved edits.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

// Interop settings: the built-in Modbus TCP and OPC UA servers, plus historian forwarding
// (InfluxDB / PostgreSQL / SQL Server).
public class InteropPanel : ComponentBase, IDisposable
{
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Holds only non-system tags whose type is not String, sorted by name. It feeds the tag
    /// datalist and the lookup in Describe, and stays empty if the catalog call fails.
    /// </summary>
    private List<TagCatalogItem> _tags = new();                 // (data tags, not system) for pickers
    private List<DataForwarderDto> _forwarders = new();
    /// <summary>
    /// A detached copy (see Edit), so typing into the editor never changes a row in _forwarders
    /// until it is saved. While it is non-null, the Add and Edit buttons are disabled, so at most
    /// one editor is open.
    /// </summary>
    private DataForwarderDto? _edit;                             // forwarder being added/edited

    /// <summary>
    /// Null until the first successful load. The cards are not rendered while it is null.
    /// </summary>
    private InteropConfig? _cfg;
    private string? _unavailable;   // shown instead of the panel when the settings can't be loaded
    private string? _msg;
    /// <summary>
    /// Picks the success or error style for the _msg banner.
    /// </summary>
    private bool _ok;
    /// <summary>
    /// Set during server calls so the buttons bound to it are disabled until the call finishes.
    /// </summary>
    private bool _busy;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Option values for the register type picker. AddRow and DownloadMap count Int16 and UInt16 as
    /// one register and every other entry here as two.
    /// </summary>
    private static readonly string[] Types = ["Float32", "Int16", "UInt16", "Int32", "UInt32"];
    private const string CardStyle = "max-width:860px;margin-top:1rem;";

    // ---------------------------------------------------------------- Layout
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The banner is drawn first, so a message is visible above the unavailable card as well as
        // above the normal cards.
        if (!string.IsNullOrEmpty(_msg))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert " + (_ok ? "alert-success" : "alert-error"));
            builder.AddAttribute(2, "style", CardStyle);
            builder.AddContent(3, _msg);
            builder.CloseElement();
        }

        // Returning here keeps the three cards from rendering at all when the settings could not
        // be loaded.
        if (_unavailable != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "glass-card");
            builder.AddAttribute(6, "style", CardStyle);
            builder.AddMarkupContent(7, "<div class=\"card-header\"><h3>Modbus / OPC UA servers &amp; historian forwarding</h3></div>");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "card-body");
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "text-muted");
            builder.AddAttribute(12, "style", "margin:0;font-size:0.85rem;");
            builder.AddContent(13, _unavailable);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (_cfg == null) return;

        // Each card is a separate RenderFragment with its own sequence-number space, so only these
        // three numbers need to stay distinct from those above.
        builder.AddContent(14, ModbusServerCard);
        builder.AddContent(15, OpcUaServerCard);
        builder.AddContent(16, ForwardersCard);
    }

    private RenderFragment ModbusServerCard => builder =>
    {
        // Safe to dereference because BuildRenderTree adds this fragment only after checking _cfg
        // for null.
        var cfg = _cfg!;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "glass-card");
        builder.AddAttribute(2, "style", CardStyle);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-header");
        builder.AddMarkupContent(5, "<h3>Modbus TCP Server</h3>");
        builder.OpenElement(6, "span");
        // The badge shows as online only when the server's status text begins with "Listening".
        // Any other text, including an error, shows as offline.
        builder.AddAttribute(7, "class", "status-badge " + (cfg.ModbusServerStatus.StartsWith("Listening") ? "online" : "offline"));
        builder.AddContent(8, cfg.ModbusServerStatus);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body");
        builder.AddMarkupContent(11, "<p style=\"font-size:0.85rem;color:var(--text-muted);margin-top:0;\">\n                Lets an existing SCADA, BMS or DCS read these tags as Modbus <strong>holding registers</strong> (function 3,\n                big-endian / ABCD). Bad or missing values read as 0 (NaN for floats).\n            </p>");
        // Checkbox and number changes are written straight into _cfg. They stay local until
        // SaveServers sends the whole config.
        builder.AddContent(12, CheckBox(cfg.ModbusServerEnabled, v => _cfg!.ModbusServerEnabled = v, "Enable the Modbus TCP server"));

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "form-row");
        builder.AddContent(15, IntField("Port", cfg.ModbusServerPort, v => _cfg!.ModbusServerPort = v));
        builder.AddContent(16, IntField("Unit id", cfg.ModbusServerUnitId, v => _cfg!.ModbusServerUnitId = v));
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "form-group");
        builder.AddAttribute(19, "style", "display:flex;align-items:end;");
        builder.AddContent(20, CheckBox(cfg.ModbusServerAllowWrites, v => _cfg!.ModbusServerAllowWrites = v, "Allow clients to write writable tags", "margin:0;"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "style", "display:flex;gap:0.5rem;align-items:center;flex-wrap:wrap;margin:0.5rem 0;");
        builder.AddMarkupContent(23, "<strong style=\"font-size:0.85rem;\">Register map</strong>");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "text-muted");
        builder.AddAttribute(26, "style", "font-size:0.78rem;");
        builder.AddContent(27, cfg.ModbusMap.Count);
        builder.AddContent(28, " tag(s)");
        builder.CloseElement();
        builder.AddMarkupContent(29, "<span style=\"flex:1;\"></span>");
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutoMap));
        builder.AddAttribute(33, "disabled", _busy);
        builder.AddContent(34, "Auto-map all tags");
        builder.CloseElement();
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        builder.AddAttribute(38, "disabled", _busy);
        builder.AddContent(39, "Add tag");
        builder.CloseElement();
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadMap));
        // No CSV can be downloaded from an empty map.
        builder.AddAttribute(43, "disabled", cfg.ModbusMap.Count == 0);
        builder.AddContent(44, "Register map (CSV)");
        builder.CloseElement();
        builder.CloseElement();

        if (cfg.ModbusMap.Count > 0)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "data-table-wrapper");
            builder.AddAttribute(47, "style", "max-height:340px;overflow:auto;");
            builder.OpenElement(48, "table");
            builder.AddAttribute(49, "class", "data-table");
            builder.AddMarkupContent(50, "<thead><tr><th>Register (0-based)</th><th>4xxxx</th><th>Tag</th><th>Type</th><th>Unit</th><th>Access</th><th></th></tr></thead>");
            builder.OpenElement(51, "tbody");
            // Every row reuses the same sequence numbers and no key is set, so the renderer
            // matches rows by position. After a removal, the later rows are re-bound to the items
            // that shifted up.
            foreach (var m in cfg.ModbusMap)
            {
                builder.OpenElement(52, "tr");

                builder.OpenElement(53, "td");
                builder.AddAttribute(54, "style", "width:8rem;");
                builder.OpenElement(55, "input");
                builder.AddAttribute(56, "type", "number");
                builder.AddAttribute(57, "class", "form-control form-control-sm");
                builder.AddAttribute(58, "value", BindConverter.FormatValue(m.Address, CultureInfo.InvariantCulture));
                // The binder parses the number with the invariant culture and writes it into this
                // map item, captured per iteration.
                builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, v => { m.Address = v; }, m.Address, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(60, "td");
                builder.AddAttribute(61, "class", "text-muted");
                builder.AddAttribute(62, "style", "font-size:0.78rem;");
                // The classic holding-register number is 40001 plus the 0-based address. For
                // example, address 0 shows as 40001 and address 10 as 40011.
                builder.AddContent(63, 40001 + m.Address);
                builder.CloseElement();

                builder.OpenElement(64, "td");
                builder.OpenElement(65, "input");
                builder.AddAttribute(66, "class", "form-control form-control-sm");
                // Links the input to the datalist emitted after the table, so the browser suggests
                // catalog tag names. Any free text is still accepted.
                builder.AddAttribute(67, "list", "interop-tags");
                builder.AddAttribute(68, "value", BindConverter.FormatValue(m.Tag));
                // After a new tag name is entered, Describe refills unit, access, description and
                // register type from the catalog.
                builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, v => { m.Tag = v; Describe(m); }, m.Tag));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(70, "td");
                builder.AddAttribute(71, "style", "width:8rem;");
                builder.OpenElement(72, "select");
                builder.AddAttribute(73, "class", "form-control form-control-sm");
                builder.AddAttribute(74, "value", BindConverter.FormatValue(m.Type));
                builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, v => { m.Type = v; }, m.Type));
                builder.SetUpdatesAttributeName("value");
                foreach (var type in Types)
                {
                    builder.OpenElement(76, "option");
                    builder.AddAttribute(77, "value", type);
                    builder.AddContent(78, type);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(79, "td");
                builder.AddAttribute(80, "style", "font-size:0.78rem;");
                builder.AddContent(81, m.Unit);
                builder.CloseElement();

                builder.OpenElement(82, "td");
                builder.AddAttribute(83, "style", "font-size:0.78rem;");
                // A row is R/W only when the tag is writable and the server allows writes.
                // Toggling the allow-writes checkbox changes this column on the next render.
                builder.AddContent(84, m.Writable && cfg.ModbusServerAllowWrites ? "R/W" : "R");
                builder.CloseElement();

                builder.OpenElement(85, "td");
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(88, "title", "Remove");
                // Removes the item by reference from the local map. The server keeps the old map
                // until Save servers.
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cfg!.ModbusMap.Remove(m); }));
                builder.AddMarkupContent(90, "✕");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The datalist is emitted even when the table is empty, so rows added later still get
        // suggestions. Each option's value is the tag name, with the device name as its label.
        builder.OpenElement(91, "datalist");
        builder.AddAttribute(92, "id", "interop-tags");
        foreach (var tag in _tags)
        {
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value", tag.Name);
            builder.AddContent(95, tag.DeviceName);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment OpcUaServerCard => builder =>
    {
        var cfg = _cfg!;
        // Running is derived from the status prefix. The badge then shows just "Running", and the
        // full status text appears under the form.
        bool running = cfg.OpcUaServerStatus.StartsWith("Running");
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "glass-card");
        builder.AddAttribute(2, "style", CardStyle);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-header");
        builder.AddMarkupContent(5, "<h3>OPC UA Server</h3>");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "status-badge " + (running ? "online" : "offline"));
        builder.AddContent(8, running ? "Running" : cfg.OpcUaServerStatus);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body");
        builder.AddMarkupContent(11, "<p style=\"font-size:0.85rem;color:var(--text-muted);margin-top:0;\">\n                Publishes every tag with live value, quality and timestamp under <code>Objects / Torroria / &lt;device&gt; / &lt;tag&gt;</code>\n                (NodeId <code>ns=2;s=&lt;TagName&gt;</code>). Clients sign in with a WELVOTIA account; security\n                <em>None</em> and <em>Basic256Sha256 Sign &amp; Encrypt</em> are offered.\n            </p>");
        // The endpoint line appears only once the server has reported an endpoint URL, refreshed
        // every poll.
        if (!string.IsNullOrEmpty(cfg.OpcUaEndpointUrl))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", "font-size:0.85rem;margin-bottom:0.5rem;");
            builder.AddContent(14, "Endpoint: ");
            builder.OpenElement(15, "code");
            builder.AddContent(16, cfg.OpcUaEndpointUrl);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddContent(17, CheckBox(cfg.OpcUaServerEnabled, v => _cfg!.OpcUaServerEnabled = v, "Enable the OPC UA server"));

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-row");
        builder.AddContent(20, IntField("Port", cfg.OpcUaServerPort, v => _cfg!.OpcUaServerPort = v));
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "form-group");
        builder.AddAttribute(23, "style", "display:flex;flex-direction:column;gap:0.3rem;justify-content:end;");
        builder.AddContent(24, CheckBox(cfg.OpcUaServerAllowAnonymous, v => _cfg!.OpcUaServerAllowAnonymous = v, "Allow anonymous read-only access", "margin:0;"));
        builder.AddContent(25, CheckBox(cfg.OpcUaServerAllowWrites, v => _cfg!.OpcUaServerAllowWrites = v, "Allow writes (Operator / Admin accounts)", "margin:0;"));
        builder.CloseElement();
        builder.CloseElement();

        if (running)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "text-muted");
            builder.AddAttribute(28, "style", "font-size:0.78rem;");
            builder.AddContent(29, cfg.OpcUaServerStatus);
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "style", "display:flex;gap:0.5rem;margin-top:0.75rem;");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "btn btn-primary");
        // SaveServers posts the whole _cfg, so the Modbus settings and register map are saved
        // together with the OPC UA settings.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveServers));
        builder.AddAttribute(35, "disabled", _busy);
        if (_busy)
            builder.AddMarkupContent(36, "<span class=\"spinner-sm\"></span>");
        builder.AddContent(37, " Save servers");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Lists forwarders from _forwarders, which polling replaces every five seconds, and shows the
    /// editor below the table when _edit is set.
    /// </summary>
    private RenderFragment ForwardersCard => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "glass-card");
        builder.AddAttribute(2, "style", CardStyle);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-header");
        builder.AddMarkupContent(5, "<h3>Historian Forwarding</h3>");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "btn btn-outline btn-sm");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewForwarder));
        // Disabled while an editor is already open, whether for a new forwarder or an existing
        // one.
        builder.AddAttribute(9, "disabled", _edit != null);
        builder.AddContent(10, "Add forwarder");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card-body");
        builder.AddMarkupContent(13, "<p style=\"font-size:0.85rem;color:var(--text-muted);margin-top:0;\">\n                Copies logged samples to an IT database (InfluxDB 2.x, PostgreSQL / TimescaleDB or SQL Server) for BI and\n                data-science teams. Resumable: if the database is down, the backlog is sent when it comes back.\n            </p>");

        if (_forwarders.Count > 0)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "data-table-wrapper");
            builder.OpenElement(16, "table");
            builder.AddAttribute(17, "class", "data-table");
            builder.AddMarkupContent(18, "<thead><tr><th>Name</th><th>Destination</th><th>Forwarded up to</th><th>Sent</th><th></th></tr></thead>");
            builder.OpenElement(19, "tbody");
            foreach (var f in _forwarders)
            {
                builder.OpenElement(20, "tr");

                builder.OpenElement(21, "td");
                builder.AddContent(22, f.Name);
                if (!f.Enabled)
                    builder.AddMarkupContent(23, "<span class=\"text-muted\" style=\"font-size:0.75rem;\">(off)</span>");
                builder.CloseElement();

                builder.OpenElement(24, "td");
                builder.AddAttribute(25, "style", "font-size:0.8rem;");
                builder.AddContent(26, KindLabel(f.Kind));
                builder.AddMarkupContent(27, " → ");
                builder.OpenElement(28, "code");
                builder.AddContent(29, f.Target);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(30, "td");
                builder.AddAttribute(31, "style", "font-size:0.78rem;");
                // Converted to the local time of the machine running this component. A forwarder
                // that has sent nothing yet shows N/A.
                builder.AddContent(32, f.ForwardedUpToUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "N/A");
                if (!string.IsNullOrEmpty(f.LastError))
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "style", "color:var(--bad);");
                    builder.AddContent(35, f.LastError);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(36, "td");
                builder.AddAttribute(37, "style", "font-size:0.78rem;");
                // Uses the current culture's group separator. For example, 12345 renders as
                // "12,345" under en-US.
                builder.AddContent(38, f.SentCount.ToString("N0"));
                builder.CloseElement();

                builder.OpenElement(39, "td");
                builder.AddAttribute(40, "style", "white-space:nowrap;");
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "class", "btn btn-ghost btn-sm");
                // Each lambda captures its own row's DTO, so the button acts on that forwarder,
                // not the last one in the loop.
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunNow(f)));
                builder.AddAttribute(44, "disabled", _busy);
                builder.AddContent(45, "Send now");
                builder.CloseElement();
                builder.AddContent(46, " ");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Edit(f); }));
                builder.AddAttribute(50, "disabled", _edit != null);
                builder.AddContent(51, "Edit");
                builder.CloseElement();
                builder.AddContent(52, " ");
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "btn btn-danger btn-sm");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteForwarder(f)));
                builder.AddAttribute(56, "disabled", _busy);
                builder.AddContent(57, "Delete");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_edit == null)
        {
            builder.AddMarkupContent(58, "<p class=\"text-muted\" style=\"font-size:0.85rem;margin:0;\">No forwarders yet.</p>");
        }

        if (_edit != null)
            builder.AddContent(59, ForwarderEditor(_edit));

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// All field closures write into the DTO passed in, the copy held by _edit, so Cancel can
    /// discard it by dropping the reference.
    /// </summary>
    private RenderFragment ForwarderEditor(DataForwarderDto edit) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "border:1px solid var(--border);border-radius:8px;padding:0.8rem;margin-top:0.8rem;");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-row");
        builder.AddContent(4, TextField("Name", edit.Name, v => edit.Name = v, "Plant data lake"));
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-group");
        builder.AddMarkupContent(7, "<label class=\"form-label\">Database</label>");
        builder.OpenElement(8, "select");
        builder.AddAttribute(9, "class", "form-control form-control-sm");
        builder.AddAttribute(10, "value", BindConverter.FormatValue(edit.Kind));
        // Changing the database kind re-renders the editor, which swaps between the InfluxDB
        // fields and the connection-string fields below.
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, v => { edit.Kind = v; }, edit.Kind));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(12, "option");
        builder.AddAttribute(13, "value", "InfluxDb");
        builder.AddContent(14, "InfluxDB 2.x");
        builder.CloseElement();
        builder.OpenElement(15, "option");
        builder.AddAttribute(16, "value", "PostgreSql");
        builder.AddContent(17, "PostgreSQL / TimescaleDB");
        builder.CloseElement();
        builder.OpenElement(18, "option");
        builder.AddAttribute(19, "value", "SqlServer");
        builder.AddContent(20, "SQL Server");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // For InfluxDB, Endpoint holds the server URL and Target the bucket, with Org and Token
        // also used.
        if (edit.Kind == "InfluxDb")
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "form-row");
            builder.AddContent(23, TextField("URL", edit.Endpoint, v => edit.Endpoint = v, "http://influx.local:8086"));
            builder.AddContent(24, TextField("Organisation", edit.Org, v => edit.Org = v));
            builder.CloseElement();
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-row");
            builder.AddContent(27, TextField("Bucket", edit.Target, v => edit.Target = v));
            builder.AddContent(28, TextField("API token (write access to the bucket)", edit.Token, v => edit.Token = v, secret: true));
            builder.CloseElement();
        }
        else
        {
            // For the SQL kinds, Endpoint holds a connection string and Target the table name. Org
            // and Token are not shown, so they keep whatever values the copy already had. The
            // input is masked because the string can carry a password.
            builder.AddContent(29, TextField("Connection string", edit.Endpoint, v => edit.Endpoint = v,
                edit.Kind == "PostgreSql"
                    ? "Host=db.local;Database=plant;Username=logger;Password=…"
                    : "Server=db.local;Database=Plant;User Id=logger;Password=…;TrustServerCertificate=true",
                secret: true));
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "form-row");
            builder.AddContent(32, TextField("Table (created if missing)", edit.Target, v => edit.Target = v));
            builder.CloseElement();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "form-row");
        // Blank means every logged tag is forwarded. Otherwise the server matches the
        // comma-separated prefixes or device names.
        builder.AddContent(35, TextField("Tags (prefixes or device names, comma-separated; empty = all logged tags)", edit.TagFilter, v => edit.TagFilter = v, "FT_, Boiler PLC"));
        builder.AddContent(36, IntField("Send every (s)", edit.IntervalSec, v => edit.IntervalSec = v));
        builder.CloseElement();

        builder.AddContent(37, CheckBox(edit.Enabled, v => edit.Enabled = v, "Enabled"));

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "style", "display:flex;gap:0.5rem;margin-top:0.5rem;");
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveForwarder));
        builder.AddAttribute(43, "disabled", _busy);
        builder.AddContent(44, "Save");
        builder.CloseElement();
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-ghost btn-sm");
        // Dropping the copy is all Cancel needs, since nothing was sent and the list rows were
        // never touched.
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit = null; }));
        builder.AddContent(48, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Shared checkbox helper. The binder parses the change event into a bool and passes it to the
    /// caller's setter. SetUpdatesAttributeName tells the renderer that the DOM updates "checked"
    /// itself, so it does not fight the user's click.
    /// </summary>
    private RenderFragment CheckBox(bool value, Action<bool> set, string text, string? style = null) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-check");
        if (style != null) builder.AddAttribute(2, "style", style);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(7, " ");
        builder.OpenElement(8, "span");
        builder.AddContent(9, text);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Number input bound with the invariant culture, so a value such as 8080 formats and parses
    /// the same whatever the user's locale.
    /// </summary>
    private RenderFragment IntField(string label, int value, Action<int> set) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "number");
        builder.AddAttribute(7, "class", "form-control form-control-sm");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Text input helper. With secret set, the input type is password and the text is masked.
    /// Otherwise no type attribute is written, so the browser defaults to a text input.
    /// </summary>
    private RenderFragment TextField(string label, string value, Action<string> set, string? placeholder = null, bool secret = false) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        if (secret) builder.AddAttribute(6, "type", "password");
        builder.AddAttribute(7, "class", "form-control form-control-sm");
        if (placeholder != null) builder.AddAttribute(8, "placeholder", placeholder);
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Order matters here. The config loads first, and any failure or exception sets _unavailable
    /// and returns before the catalog, the forwarders or the timer. A failed catalog call is
    /// tolerated and leaves _tags empty.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var resp = await Api.GetInteropAsync();
            if (!resp.Success || resp.Data == null) { _unavailable = resp.Message; return; }
            _cfg = resp.Data;
            var cat = await Api.GetTagCatalogAsync();
            if (cat.Success && cat.Data != null)
                _tags = cat.Data.Tags.Where(t => !t.IsSystem && t.DataType != TagDataType.String).OrderBy(t => t.Name).ToList();
            await LoadForwarders();
        }
        catch (Exception ex) { _unavailable = ex.Message; return; }

        // Keep the live endpoint status / forwarder results up to date while the page is open.
        _timer = new System.Threading.Timer(async _ =>
        {
            // Timer callbacks run on a thread-pool thread, so InvokeAsync moves the refresh and
            // re-render onto the component's dispatcher before state is touched. The first tick
            // comes five seconds after load, then every five seconds.
            await InvokeAsync(async () => { await RefreshStatus(); StateHasChanged(); });
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Copies only the three status fields into the existing _cfg instead of replacing it, so
    /// unsaved map rows and setting changes survive polling. Exceptions are swallowed, so a failed
    /// poll leaves the last shown values in place.
    /// </summary>
    private async Task RefreshStatus()
    {
        try
        {
            var resp = await Api.GetInteropAsync();
            if (resp.Success && resp.Data != null && _cfg != null)
            {
                _cfg.ModbusServerStatus = resp.Data.ModbusServerStatus;
                _cfg.OpcUaServerStatus = resp.Data.OpcUaServerStatus;
                _cfg.OpcUaEndpointUrl = resp.Data.OpcUaEndpointUrl;
            }
            await LoadForwarders();
        }
        catch { /* transient */ }
    }

    /// <summary>
    /// Replaces the whole list only on a successful reply, otherwise the previous list stays.
    /// Exceptions from the API call reach the caller.
    /// </summary>
    private async Task LoadForwarders()
    {
        var resp = await Api.GetForwardersAsync();
        if (resp.Success && resp.Data != null) _forwarders = resp.Data;
    }

    // ---------------------------------------------------------------- Modbus map
    /// <summary>Fill unit, access, description and register type from the selected tag.</summary>
    private void Describe(ModbusMapItem m)
    {
        // Matches the trimmed name case-insensitively. With no match, unit and description become
        // empty and Writable false, while Type keeps its current value.
        var def = _tags.FirstOrDefault(x => x.Name.Equals(m.Tag.Trim(), StringComparison.OrdinalIgnoreCase));
        m.Unit = def?.Unit ?? string.Empty;
        m.Writable = def?.Writable ?? false;
        m.Description = def?.Description ?? string.Empty;
        // Bool is exposed as a 16-bit register, and every data type not listed, including
        // floating-point ones, falls back to Float32.
        if (def != null)
            m.Type = def.DataType switch
            {
                TagDataType.Bool or TagDataType.Int16 => "Int16",
                TagDataType.UInt16 => "UInt16",
                TagDataType.Int32 => "Int32",
                TagDataType.UInt32 => "UInt32",
                _ => "Float32",
            };
    }

    private void AddRow()
    {
        // Starts the new row right after the highest register in use. For rows at 0 (Float32, two
        // words) and 2 (Int16, one word), next is max(0+2, 2+1) = 3. An empty map starts at 0.
        int next = _cfg!.ModbusMap.Count == 0 ? 0 : _cfg.ModbusMap.Max(m => m.Address + (m.Type is "Int16" or "UInt16" ? 1 : 2));
        _cfg.ModbusMap.Add(new ModbusMapItem { Address = next });
    }

    private async Task AutoMap()
    {
        _busy = true;
        try
        {
            // The server builds the map from the current rows. The local map is replaced only on
            // success, and the message reminds the user that nothing is saved yet.
            var resp = await Api.AutoMapModbusAsync(_cfg!.ModbusMap);
            if (resp.Success && resp.Data != null) _cfg.ModbusMap = resp.Data;
            Show(resp.Message + (resp.Success ? " Review, then Save servers." : string.Empty), resp.Success);
        }
        catch (Exception ex) { Show(ex.Message, false); }
        finally { _busy = false; }
    }

    /// <summary>Download the register map as CSV. Reflects the current (unsaved) map.</summary>
    private async Task DownloadMap()
    {
        // Built from the in-memory map, so unsaved edits are included. Rows are sorted by address,
        // and lines end with CRLF.
        var csv = new System.Text.StringBuilder("Register (0-based),Modbus address,Tag,Type,Words,Unit,Access,Description\r\n");
        foreach (var m in _cfg!.ModbusMap.OrderBy(m => m.Address))
        {
            int words = m.Type is "Int16" or "UInt16" ? 1 : 2;
            csv.Append($"{m.Address},{40001 + m.Address},{Csv(m.Tag)},{m.Type},{words},{Csv(m.Unit)},{(m.Writable && _cfg.ModbusServerAllowWrites ? "R/W" : "R")},{Csv(m.Description)}\r\n");
        }
        // The CSV is encoded as UTF-8 and then Base64 so it passes to the JavaScript helper as a
        // plain string, along with the file name and MIME type.
        await JS.InvokeVoidAsync("torroriaDownload", "modbus-register-map.csv", "text/csv",
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(csv.ToString())));
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, quote or newline, and doubles any inner
    /// quotes. For example, Flow, "net" becomes "Flow, ""net""".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny([',', '"', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    private async Task SaveServers()
    {
        _busy = true;
        try
        {
            // Rows with a blank tag are dropped from the local map before sending, whether or not
            // the save succeeds.
            _cfg!.ModbusMap.RemoveAll(m => string.IsNullOrWhiteSpace(m.Tag));
            var resp = await Api.SaveInteropAsync(_cfg);
            // On success, the server's copy replaces the local one, including any values the
            // server adjusted.
            if (resp.Success && resp.Data != null) _cfg = resp.Data;
            Show(resp.Message, resp.Success);
        }
        catch (Exception ex) { Show(ex.Message, false); }
        finally { _busy = false; }
    }

    // ---------------------------------------------------------------- Forwarders
    private static string KindLabel(string k) => k switch { "PostgreSql" => "PostgreSQL", "SqlServer" => "SQL Server", _ => "InfluxDB" };

    private void NewForwarder() => _edit = new DataForwarderDto();

    /// <summary>
    /// Only the listed fields are copied. BatchSize is carried over even though the editor has no
    /// field for it, so saving keeps it. Run statistics such as SentCount and LastError are not
    /// copied.
    /// </summary>
    private void Edit(DataForwarderDto f) => _edit = new DataForwarderDto
    {
        Id = f.Id, Name = f.Name, Kind = f.Kind, Enabled = f.Enabled, Endpoint = f.Endpoint, Org = f.Org,
        Target = f.Target, Token = f.Token, TagFilter = f.TagFilter, IntervalSec = f.IntervalSec, BatchSize = f.BatchSize,
    };

    private async Task SaveForwarder()
    {
        _busy = true;
        try
        {
            var resp = await Api.SaveForwarderAsync(_edit!);
            Show(resp.Message, resp.Success);
            // On failure the editor stays open with the entered values so the user can correct
            // them. On success the list is reloaded to show the saved forwarder.
            if (resp.Success) { _edit = null; await LoadForwarders(); }
        }
        catch (Exception ex) { Show(ex.Message, false); }
        finally { _busy = false; }
    }

    private async Task RunNow(DataForwarderDto f)
    {
        _busy = true;
        // The list is reloaded after the run so the sent count, forwarded-up-to time and last
        // error reflect it.
        try { var resp = await Api.RunForwarderAsync(f.Id); Show(resp.Message, resp.Success); await LoadForwarders(); }
        catch (Exception ex) { Show(ex.Message, false); }
        finally { _busy = false; }
    }

    private async Task DeleteForwarder(DataForwarderDto f)
    {
        // Asks through the browser's confirm dialog, and returns without calling the API if the
        // user cancels.
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete forwarder '{f.Name}'? Data already sent stays in the database.")) return;
        var resp = await Api.DeleteForwarderAsync(f.Id);
        Show(resp.Message, resp.Success);
        // Reloads whether or not the delete succeeded, so the table matches the server.
        await LoadForwarders();
    }

    /// <summary>
    /// The message stays until the next Show call replaces it.
    /// </summary>
    private void Show(string m, bool ok) { _msg = m; _ok = ok; }

    /// <summary>
    /// Stops the polling timer when the component is removed.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
