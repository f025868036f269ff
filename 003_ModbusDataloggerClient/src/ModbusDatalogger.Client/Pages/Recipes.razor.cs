/*
 * Builds the recipes page as a hand-written Blazor render tree. It shows a searchable recipe list,
 * a detail area for the selected recipe with version tabs and a draft setpoint editor, a download
 * history and a dated change report, plus signature dialogs for approving and downloading. All
 * state lives in private fields, and event handlers call ApiClient. After a change, most handlers
 * call LoadList and then Select, so the list and detail views are rebuilt from the server. Select
 * copies the recipe header into _edit and, through SelectVersion, the chosen version's parameters
 * into _draftParams, so edits stay local until a save call sends them. The user's roles, read once
 * on initialization, decide which write and approve controls are rendered.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;
using System.Globalization;

namespace ModbusDatalogger.Client.Pages
{
    /// <summary>
    /// Only authenticated users reach the page, at /recipes; finer checks use the Admin and
    /// Operator roles read in OnInitializedAsync.
    /// </summary>
    [Authorize]
    [Route("/recipes")]
    public class Recipes : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private TagCatalogService Catalog { get; set; } = default!;

        /// <summary>
        /// Supplies the signed-in user; when it is absent, _isAdmin and _canWrite stay false and
        /// the page renders read-only.
        /// </summary>
        [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }
        /// <summary>
        /// Taken from the ?id= query string, so /recipes?id=5 opens recipe 5 on load instead of the
        /// first recipe in the list.
        /// </summary>
        [SupplyParameterFromQuery(Name = "id")] public int? QueryId { get; set; }

        [Inject] private ApiClient Api { get; set; } = default!;

        /// <summary>
        /// Summary rows for the left-hand list, replaced as a whole by each successful LoadList.
        /// </summary>
        private List<RecipeDto> _list = new();
        /// <summary>
        /// Options for both product selects; left empty when loading products fails.
        /// </summary>
        private List<ProductDef> _products = new();
        /// <summary>
        /// The selected recipe with all its versions, as last fetched by Select; null until
        /// something is selected.
        /// </summary>
        private RecipeDto? _recipe;
        /// <summary>
        /// The version whose tab is active; SelectVersion sets it, and it also sets _draftParams
        /// and _draftNote.
        /// </summary>
        private RecipeVersionDto? _version;
        /// <summary>
        /// Working copies of the active version's parameters. The draft editor binds to these
        /// objects, and SaveDraft sends them.
        /// </summary>
        private List<RecipeParameterDto> _draftParams = new();
        /// <summary>
        /// Rows for the download dialog. Null means the preview has not arrived or failed, which
        /// keeps the Download button disabled.
        /// </summary>
        private List<RecipePreviewRow>? _preview;
        private List<RecipeDownloadDto> _downloads = new();
        /// <summary>
        /// Result of the most recent download; while it is non-null, the result modal is shown.
        /// </summary>
        private RecipeDownloadDto? _lastDownload;
        /// <summary>
        /// Null until the report has been requested, so an empty period can be told apart from "not
        /// loaded".
        /// </summary>
        private List<RecipeChangeEvent>? _report;

        // Header being edited/created.
        private RecipeDto _edit = new();
        /// <summary>
        /// Live search text. FilteredList reads it on every render, so nothing needs to be
        /// reloaded.
        /// </summary>
        private string _search = "";
        private string _draftNote = "";
        private string _addTag = "";
        /// <summary>
        /// Version chosen when the download dialog opened; ConfirmDownload sends this value, not
        /// the currently selected tab.
        /// </summary>
        private int _downloadVersion;
        /// <summary>
        /// The report period defaults to the last seven days up to today. Both values are dates at
        /// local midnight, and LoadReport widens the end by a day.
        /// </summary>
        private DateTime _reportFrom = DateTime.Today.AddDays(-7);
        private DateTime _reportTo = DateTime.Today;

        /// <summary>
        /// _msg feeds the page alert; _dialogError is shown inside whichever signature dialog is
        /// open.
        /// </summary>
        private string? _msg, _dialogError;
        /// <summary>
        /// _busy disables action buttons during a save; _newOpen and _headerOpen switch the
        /// new-recipe and edit-details forms.
        /// </summary>
        private bool _canWrite, _isAdmin, _busy, _ok, _newOpen, _headerOpen;
        /// <summary>
        /// Both ESignDialog instances are always rendered, and this value decides which one is
        /// shown, if either.
        /// </summary>
        private Dialog _dialog = Dialog.None;
        private bool _showArchived;

        private enum Dialog { None, Approve, Download }

        /// <summary>
        /// Picks the first version whose Status is exactly "Approved", using case-sensitive string
        /// equality; null when there is none or no recipe is selected.
        /// </summary>
        private RecipeVersionDto? Approved => _recipe?.Versions.FirstOrDefault(v => v.Status == "Approved");
        private RecipeVersionDto? Draft => _recipe?.Versions.FirstOrDefault(v => v.Status == "Draft");

        /// <summary>
        /// A blank or whitespace-only search shows every loaded recipe. Otherwise a recipe matches
        /// when its name or product name contains the text, ignoring case, so "pet" matches "PET
        /// 500 ml".
        /// </summary>
        private IEnumerable<RecipeDto> FilteredList =>
            string.IsNullOrWhiteSpace(_search) ? _list
                : _list.Where(r => r.Name.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
                                   r.ProductName.Contains(_search, StringComparison.OrdinalIgnoreCase));

        /// <summary>The product select binds the id as a string; empty means none.</summary>
        private string ProductValue
        {
            // For example, ProductId 12 renders as "12" and null as "". On the way back, any text
            // int.TryParse rejects, including "", clears ProductId to null.
            get => _edit.ProductId?.ToString() ?? "";
            set => _edit.ProductId = int.TryParse(value, out var id) ? id : null;
        }

        /// <summary>
        /// Blazor diffs frames by these sequence numbers. Each number is a fixed literal for one
        /// source position, so a loop reuses the same numbers on every pass, and inserting a frame
        /// means picking numbers that keep that scheme.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            b.OpenComponent<PageTitle>(0);
            b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Recipes | SENTRIQ Runtime")));
            b.CloseComponent();
            b.OpenComponent<ProductionNav>(3);
            b.CloseComponent();

            // A single alert slot shared by every action. Show sets the text and the colour, and
            // the last call wins.
            if (!string.IsNullOrEmpty(_msg))
            {
                b.OpenElement(4, "div");
                b.AddAttribute(5, "class", "alert " + (_ok ? "alert-success" : "alert-error"));
                b.AddAttribute(6, "role", "status");
                b.AddContent(7, _msg);
                b.CloseElement();
            }

            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "recipe-layout");

            // Recipe list.
            b.OpenElement(12, "section");
            b.AddAttribute(13, "class", "glass-card");
            b.AddAttribute(14, "aria-label", "Recipes");
            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "card-header");
            b.AddMarkupContent(17, "<h3>Recipes</h3>");
            // The New button is rendered only for Admin or Operator users.
            if (_canWrite)
            {
                b.OpenElement(18, "button");
                b.AddAttribute(19, "class", "btn btn-primary btn-sm");
                b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
                b.OpenComponent<Icon>(21);
                b.AddComponentParameter(22, "Name", "plus");
                b.AddComponentParameter(23, "Size", 14);
                b.CloseComponent();
                b.AddContent(24, " New");
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(25, "div");
            b.AddAttribute(26, "class", "card-body recipe-list-body");
            b.OpenElement(27, "input");
            b.AddAttribute(28, "type", "search");
            b.AddAttribute(29, "class", "form-control form-control-sm");
            b.AddAttribute(30, "placeholder", "Search recipes or products");
            b.AddAttribute(31, "aria-label", "Search recipes");
            b.AddAttribute(32, "value", BindConverter.FormatValue(_search));
            // The search box binds on input rather than change, so the list filters with each
            // keystroke.
            b.AddAttribute(33, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _search = v, _search));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();

            b.OpenElement(34, "label");
            b.AddAttribute(35, "class", "form-check");
            b.AddAttribute(36, "style", "margin:0.4rem 0;");
            b.OpenElement(37, "input");
            b.AddAttribute(38, "type", "checkbox");
            b.AddAttribute(39, "checked", BindConverter.FormatValue(_showArchived));
            // Toggling archived reloads the list from the server, which filters by the flag,
            // instead of filtering the loaded rows locally.
            b.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this,
                async (bool v) => { _showArchived = v; await LoadList(); }, _showArchived));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddContent(41, " ");
            b.AddMarkupContent(42, "<span>Show archived</span>");
            b.CloseElement();

            // This tests the unfiltered list, so a search with no matches shows an empty list
            // without this hint.
            if (_list.Count == 0)
            {
                b.AddMarkupContent(43, "<p class=\"text-muted\" style=\"font-size:0.85rem;\">No recipes yet. A recipe is a named set of setpoints, e.g. the filler and capper settings for one product.</p>");
            }

            b.OpenElement(44, "ul");
            b.AddAttribute(45, "class", "recipe-list");
            foreach (var rec in FilteredList)
            {
                b.OpenElement(46, "li");
                // Marks the row of the recipe currently open in the detail area.
                b.AddAttribute(47, "class", _recipe?.Id == rec.Id ? "active" : "");
                b.OpenElement(48, "button");
                b.AddAttribute(49, "type", "button");
                // The foreach variable is fresh on each pass, so each button's lambda selects its
                // own recipe id.
                b.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(rec.Id)));
                b.OpenElement(51, "span");
                b.AddAttribute(52, "class", "recipe-name");
                b.AddContent(53, rec.Name);
                b.CloseElement();
                b.OpenElement(54, "span");
                b.AddAttribute(55, "class", "recipe-sub");
                b.AddContent(56, string.IsNullOrEmpty(rec.ProductName) ? "No product" : rec.ProductName);
                b.AddContent(57, " · ");
                // ApprovedVersion is nullable; a value of 3 renders "v3 approved", and null
                // renders "not approved".
                b.AddContent(58, rec.ApprovedVersion is { } approvedVersion ? $"v{approvedVersion} approved" : "not approved");
                if (rec.HasDraft) b.AddMarkupContent(59, "<span class=\"recipe-badge\">draft</span>");
                if (rec.Archived) b.AddMarkupContent(60, "<span class=\"recipe-badge\">archived</span>");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Main area.
            b.OpenElement(61, "div");
            b.AddAttribute(62, "class", "recipe-main");

            // The main area shows one of three things: the new-recipe form, a prompt when nothing
            // is selected, or the selected recipe's details.
            if (_newOpen)
            {
                b.OpenElement(63, "section");
                b.AddAttribute(64, "class", "glass-card");
                b.AddMarkupContent(65, "<div class=\"card-header\"><h3>New recipe</h3></div>");
                b.OpenElement(66, "div");
                b.AddAttribute(67, "class", "card-body");
                b.OpenElement(68, "div");
                b.AddAttribute(69, "class", "form-row");

                b.OpenElement(70, "div");
                b.AddAttribute(71, "class", "form-group");
                b.AddMarkupContent(72, "<label class=\"form-label\" for=\"rn-name\">Name</label>");
                b.OpenElement(73, "input");
                b.AddAttribute(74, "id", "rn-name");
                b.AddAttribute(75, "class", "form-control");
                b.AddAttribute(76, "placeholder", "PET 500 ml, still water");
                b.AddAttribute(77, "value", BindConverter.FormatValue(_edit.Name));
                // Name and Description bind on change, so _edit is updated when the field is
                // committed, not on every keystroke.
                b.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _edit.Name = v, _edit.Name));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(79, "div");
                b.AddAttribute(80, "class", "form-group");
                b.AddMarkupContent(81, "<label class=\"form-label\" for=\"rn-prod\">Product</label>");
                b.OpenElement(82, "select");
                b.AddAttribute(83, "id", "rn-prod");
                b.AddAttribute(84, "class", "form-control");
                // The select goes through ProductValue, which turns the numeric id into text for
                // the option values and parses it back.
                b.AddAttribute(85, "value", BindConverter.FormatValue(ProductValue));
                b.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => ProductValue = v, ProductValue));
                b.SetUpdatesAttributeName("value");
                // The first option stands for no product. Whatever it submits fails int.TryParse,
                // so ProductId becomes null.
                b.OpenElement(87, "option");
                b.AddAttribute(88, "value");
                b.AddContent(89, "No product");
                b.CloseElement();
                foreach (var product in _products)
                {
                    b.OpenElement(90, "option");
                    // The numeric id becomes the option value as text, for example 12 as "12",
                    // which ProductValue parses back into ProductId.
                    b.AddAttribute(91, "value", product.Id);
                    b.AddContent(92, product.Code);
                    b.AddContent(93, " · ");
                    b.AddContent(94, product.Name);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(95, "div");
                b.AddAttribute(96, "class", "form-group");
                b.AddMarkupContent(97, "<label class=\"form-label\" for=\"rn-desc\">Description</label>");
                b.OpenElement(98, "input");
                b.AddAttribute(99, "id", "rn-desc");
                b.AddAttribute(100, "class", "form-control");
                b.AddAttribute(101, "value", BindConverter.FormatValue(_edit.Description));
                b.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _edit.Description = v, _edit.Description));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(103, "div");
                b.AddAttribute(104, "class", "form-actions");
                b.OpenElement(105, "button");
                b.AddAttribute(106, "class", "btn btn-primary btn-sm");
                // CreateRecipe sets _busy, which disables this button until the request finishes.
                b.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateRecipe));
                b.AddAttribute(108, "disabled", _busy);
                b.AddContent(109, "Create");
                b.CloseElement();
                b.OpenElement(110, "button");
                b.AddAttribute(111, "class", "btn btn-ghost btn-sm");
                // Cancel only hides the form. _recipe is untouched, so the previously selected
                // recipe's details come back.
                b.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _newOpen = false));
                b.AddContent(113, "Cancel");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            else if (_recipe == null)
            {
                b.AddMarkupContent(114, "<section class=\"glass-card\"><div class=\"card-body\"><p class=\"text-muted\" style=\"margin:0;\">Select a recipe, or open the change report below.</p></div></section>");
            }
            else
            {
                // A local alias for the selected recipe, which is known to be non-null in this
                // branch.
                var m = _recipe;
                b.OpenElement(115, "section");
                b.AddAttribute(116, "class", "glass-card");

                b.OpenElement(117, "div");
                b.AddAttribute(118, "class", "card-header recipe-head");
                b.OpenElement(119, "div");
                b.OpenElement(120, "h3");
                b.AddContent(121, m.Name);
                b.CloseElement();
                b.OpenElement(122, "div");
                b.AddAttribute(123, "class", "text-muted");
                b.AddAttribute(124, "style", "font-size:0.82rem;");
                b.AddContent(125, string.IsNullOrEmpty(m.ProductName) ? "No product" : m.ProductName);
                b.AddContent(126, string.IsNullOrEmpty(m.Description) ? "" : " · " + m.Description);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(127, "div");
                b.AddAttribute(128, "class", "btn-group");
                b.AddAttribute(129, "style", "gap:0.35rem;");
                if (_canWrite)
                {
                    b.OpenElement(130, "button");
                    b.AddAttribute(131, "class", "btn btn-ghost btn-sm");
                    // Toggles the inline header editor, which edits _edit, the copy Select made
                    // from the recipe.
                    b.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _headerOpen = !_headerOpen));
                    b.AddContent(133, "Edit details");
                    b.CloseElement();
                }
                // Evaluated once here so the button's lambda captures the version that was
                // approved at render time.
                var approved = Approved;
                // Downloading needs an approved version, the write role, and a recipe that is not
                // archived.
                if (approved != null && _canWrite && !m.Archived)
                {
                    b.OpenElement(134, "button");
                    b.AddAttribute(135, "class", "btn btn-primary btn-sm");
                    b.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDownload(approved.Version)));
                    b.AddContent(137, "Download v");
                    b.AddContent(138, approved.Version);
                    b.AddContent(139, " to PLC…");
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();

                // These fields edit the same _edit fields as the new-recipe form. Changes reach
                // the server only through SaveHeader and appear in the header only after it
                // reloads.
                if (_headerOpen)
                {
                    b.OpenElement(140, "div");
                    b.AddAttribute(141, "class", "trend-save");

                    b.OpenElement(142, "div");
                    b.AddAttribute(143, "class", "form-group");
                    b.AddMarkupContent(144, "<label class=\"form-label\" for=\"re-name\">Name</label>");
                    b.OpenElement(145, "input");
                    b.AddAttribute(146, "id", "re-name");
                    b.AddAttribute(147, "class", "form-control form-control-sm");
                    b.AddAttribute(148, "value", BindConverter.FormatValue(_edit.Name));
                    b.AddAttribute(149, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _edit.Name = v, _edit.Name));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(150, "div");
                    b.AddAttribute(151, "class", "form-group");
                    b.AddMarkupContent(152, "<label class=\"form-label\" for=\"re-prod\">Product</label>");
                    b.OpenElement(153, "select");
                    b.AddAttribute(154, "id", "re-prod");
                    b.AddAttribute(155, "class", "form-control form-control-sm");
                    b.AddAttribute(156, "value", BindConverter.FormatValue(ProductValue));
                    b.AddAttribute(157, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => ProductValue = v, ProductValue));
                    b.SetUpdatesAttributeName("value");
                    b.OpenElement(158, "option");
                    b.AddAttribute(159, "value");
                    b.AddContent(160, "No product");
                    b.CloseElement();
                    foreach (var product in _products)
                    {
                        b.OpenElement(161, "option");
                        b.AddAttribute(162, "value", product.Id);
                        b.AddContent(163, product.Code);
                        b.AddContent(164, " · ");
                        b.AddContent(165, product.Name);
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(166, "div");
                    b.AddAttribute(167, "class", "form-group");
                    b.AddAttribute(168, "style", "flex:1 1 220px;");
                    b.AddMarkupContent(169, "<label class=\"form-label\" for=\"re-desc\">Description</label>");
                    b.OpenElement(170, "input");
                    b.AddAttribute(171, "id", "re-desc");
                    b.AddAttribute(172, "class", "form-control form-control-sm");
                    b.AddAttribute(173, "value", BindConverter.FormatValue(_edit.Description));
                    b.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _edit.Description = v, _edit.Description));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(175, "label");
                    b.AddAttribute(176, "class", "form-check");
                    b.OpenElement(177, "input");
                    b.AddAttribute(178, "type", "checkbox");
                    b.AddAttribute(179, "checked", BindConverter.FormatValue(_edit.Archived));
                    // The Archived flag is sent with the rest of the header by SaveHeader;
                    // afterwards the list reload follows _showArchived.
                    b.AddAttribute(180, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _edit.Archived = v, _edit.Archived));
                    b.SetUpdatesAttributeName("checked");
                    b.CloseElement();
                    b.AddContent(181, " ");
                    b.AddMarkupContent(182, "<span>Archived</span>");
                    b.CloseElement();

                    b.OpenElement(183, "button");
                    b.AddAttribute(184, "class", "btn btn-primary btn-sm");
                    b.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveHeader));
                    b.AddContent(186, "Save");
                    b.CloseElement();
                    b.CloseElement();
                }

                // Version tabs.
                b.OpenElement(187, "div");
                b.AddAttribute(188, "class", "recipe-versions");
                b.AddAttribute(189, "role", "tablist");
                b.AddAttribute(190, "aria-label", "Versions");
                foreach (var ver in m.Versions)
                {
                    // A tab is current when its version number equals the active version's number.
                    var current = _version?.Version == ver.Version;
                    b.OpenElement(191, "button");
                    b.AddAttribute(192, "type", "button");
                    b.AddAttribute(193, "role", "tab");
                    b.AddAttribute(194, "aria-selected", current ? "true" : "false");
                    // The status becomes a CSS class suffix, so status "Draft" yields class
                    // "st-draft".
                    b.AddAttribute(195, "class", (current ? "active" : "") + " st-" + ver.Status.ToLowerInvariant());
                    b.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectVersion(ver)));
                    b.AddContent(197, "v");
                    b.AddContent(198, ver.Version);
                    b.AddContent(199, " ");
                    b.OpenElement(200, "span");
                    b.AddContent(201, ver.Status);
                    b.CloseElement();
                    b.CloseElement();
                }
                // A new draft can be started only when the recipe has no draft, the user can
                // write, and the recipe is not archived.
                if (_canWrite && Draft == null && !m.Archived)
                {
                    b.OpenElement(202, "button");
                    b.AddAttribute(203, "type", "button");
                    b.AddAttribute(204, "class", "new-draft");
                    b.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewDraft));
                    b.AddContent(206, "+ New draft");
                    b.CloseElement();
                }
                b.CloseElement();

                if (_version != null)
                {
                    var v = _version;
                    // Only a draft is editable, and only for writers on a non-archived recipe. The
                    // editor then shows the working copies; every other view shows the server's
                    // parameters read-only.
                    var editable = v.Status == "Draft" && _canWrite && !m.Archived;
                    var rows = editable ? _draftParams : v.Parameters;

                    b.OpenElement(207, "div");
                    b.AddAttribute(208, "class", "card-body");

                    b.OpenElement(209, "p");
                    b.AddAttribute(210, "class", "text-muted");
                    b.AddAttribute(211, "style", "font-size:0.8rem;margin-top:0;");
                    b.AddContent(212, "Drafted by ");
                    b.AddContent(213, v.CreatedBy);
                    b.AddContent(214, " · ");
                    // Timestamps are converted to local time and shown as day, short month, year
                    // and 24-hour time.
                    b.AddContent(215, v.CreatedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
                    // Approval details appear only for versions that have an approval time.
                    if (v.ApprovedAt is { } approvedAt)
                    {
                        b.OpenElement(216, "span");
                        b.AddContent(217, " · approved by ");
                        b.OpenElement(218, "strong");
                        b.AddContent(219, v.ApprovedBy);
                        b.CloseElement();
                        b.AddContent(220, " ");
                        b.AddContent(221, approvedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
                        b.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(v.ChangeNote))
                    {
                        b.OpenElement(222, "span");
                        b.AddContent(223, " · “");
                        b.AddContent(224, v.ChangeNote);
                        b.AddContent(225, "”");
                        b.CloseElement();
                    }
                    b.CloseElement();

                    b.OpenElement(226, "div");
                    b.AddAttribute(227, "class", "data-table-wrapper");
                    b.OpenElement(228, "table");
                    b.AddAttribute(229, "class", "data-table compact");
                    b.OpenElement(230, "thead");
                    b.OpenElement(231, "tr");
                    b.AddMarkupContent(232, "<th>Tag</th><th class=\"col-opt\">Description</th><th class=\"num\">Setpoint</th><th>Unit</th><th class=\"col-opt\">Note</th>");
                    if (editable) b.AddMarkupContent(233, "<th></th>");
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(234, "tbody");
                    foreach (var prm in rows)
                    {
                        b.OpenElement(235, "tr");
                        b.OpenElement(236, "td");
                        b.AddAttribute(237, "class", "font-mono");
                        b.AddAttribute(238, "style", "font-size:0.8rem;");
                        b.AddContent(239, prm.Tag);
                        b.CloseElement();

                        b.OpenElement(240, "td");
                        b.AddAttribute(241, "class", "col-opt text-muted");
                        b.AddAttribute(242, "style", "font-size:0.8rem;");
                        b.AddContent(243, prm.Description);
                        b.CloseElement();

                        b.OpenElement(244, "td");
                        b.AddAttribute(245, "class", "num");
                        if (editable)
                        {
                            b.OpenElement(246, "input");
                            b.AddAttribute(247, "type", "number");
                            b.AddAttribute(248, "step", "any");
                            b.AddAttribute(249, "class", "form-control form-control-sm recipe-value");
                            b.AddAttribute(250, "aria-label", "Setpoint for " + prm.Tag);
                            // The value is formatted and parsed with the invariant culture, so the
                            // decimal separator is always a point, the form an HTML number input
                            // uses, whatever the user's locale.
                            b.AddAttribute(251, "value", BindConverter.FormatValue(prm.Value, CultureInfo.InvariantCulture));
                            // The binder writes straight into the working-copy object, so the
                            // change lives only in _draftParams until SaveDraft.
                            b.AddAttribute(252, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => prm.Value = value, prm.Value, CultureInfo.InvariantCulture));
                            b.SetUpdatesAttributeName("value");
                            b.CloseElement();
                        }
                        else
                        {
                            // G10 rounds to ten significant digits, so a stored
                            // 0.30000000000000004 displays as 0.3.
                            b.AddContent(253, prm.Value.ToString("G10"));
                        }
                        b.CloseElement();

                        b.OpenElement(254, "td");
                        b.AddContent(255, prm.Unit);
                        b.CloseElement();

                        b.OpenElement(256, "td");
                        b.AddAttribute(257, "class", "col-opt");
                        if (editable)
                        {
                            b.OpenElement(258, "input");
                            b.AddAttribute(259, "class", "form-control form-control-sm");
                            b.AddAttribute(260, "aria-label", "Note for " + prm.Tag);
                            b.AddAttribute(261, "value", BindConverter.FormatValue(prm.Note));
                            b.AddAttribute(262, "onchange", EventCallback.Factory.CreateBinder(this, (string note) => prm.Note = note, prm.Note));
                            b.SetUpdatesAttributeName("value");
                            b.CloseElement();
                        }
                        else
                        {
                            b.OpenElement(263, "span");
                            b.AddAttribute(264, "class", "text-muted");
                            b.AddAttribute(265, "style", "font-size:0.8rem;");
                            b.AddContent(266, prm.Note);
                            b.CloseElement();
                        }
                        b.CloseElement();

                        if (editable)
                        {
                            b.OpenElement(267, "td");
                            b.OpenElement(268, "button");
                            b.AddAttribute(269, "class", "pen-remove");
                            // Removal only touches the working copy; the server keeps the
                            // parameter until the draft is saved.
                            b.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _draftParams.Remove(prm); }));
                            b.AddAttribute(271, "aria-label", "Remove " + prm.Tag);
                            b.OpenComponent<Icon>(272);
                            b.AddComponentParameter(273, "Name", "x");
                            b.AddComponentParameter(274, "Size", 14);
                            b.CloseComponent();
                            b.CloseElement();
                            b.CloseElement();
                        }
                        b.CloseElement();
                    }
                    // The empty row spans six columns, covering the five data columns plus the
                    // remove column.
                    if (rows.Count == 0)
                    {
                        b.AddMarkupContent(275, "<tr><td colspan=\"6\" class=\"empty-cell\">No parameters yet.</td></tr>");
                    }
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();

                    if (editable)
                    {
                        b.OpenElement(276, "div");
                        b.AddAttribute(277, "class", "pen-add");
                        b.AddAttribute(278, "style", "padding-left:0;padding-right:0;");
                        // Picking a tag raises ValueChanged, which AddParam handles. The picker's
                        // Value is _addTag, which AddParam clears so the picker empties after each
                        // pick.
                        b.OpenComponent<TagPicker>(279);
                        b.AddComponentParameter(280, "Value", _addTag);
                        b.AddComponentParameter(281, "ValueChanged", EventCallback.Factory.Create<string>(this, AddParam));
                        b.AddComponentParameter(282, "WritableOnly", true);
                        b.AddComponentParameter(283, "NumericOnly", true);
                        b.AddComponentParameter(284, "IncludeSystem", false);
                        b.AddComponentParameter(285, "AllowFreeText", false);
                        b.AddComponentParameter(286, "InputClass", "form-control-sm");
                        b.AddComponentParameter(287, "AriaLabel", "Add a parameter");
                        b.AddComponentParameter(288, "Placeholder", "Add a parameter: search writable tags…");
                        b.CloseComponent();
                        b.CloseElement();

                        b.OpenElement(289, "div");
                        b.AddAttribute(290, "class", "form-group");
                        b.AddMarkupContent(291, "<label class=\"form-label\" for=\"rd-note\">What changed and why</label>");
                        b.OpenElement(292, "input");
                        b.AddAttribute(293, "id", "rd-note");
                        b.AddAttribute(294, "class", "form-control form-control-sm");
                        b.AddAttribute(295, "placeholder", "Capper torque +0.2 Nm after cap supplier change (CR-118)");
                        b.AddAttribute(296, "value", BindConverter.FormatValue(_draftNote));
                        b.AddAttribute(297, "onchange", EventCallback.Factory.CreateBinder(this, (string note) => _draftNote = note, _draftNote));
                        b.SetUpdatesAttributeName("value");
                        b.CloseElement();
                        b.CloseElement();

                        b.OpenElement(298, "div");
                        b.AddAttribute(299, "class", "form-actions");
                        b.OpenElement(300, "button");
                        b.AddAttribute(301, "class", "btn btn-primary btn-sm");
                        b.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDraft));
                        b.AddAttribute(303, "disabled", _busy);
                        b.AddContent(304, "Save draft");
                        b.CloseElement();
                        // Only admins get the Approve button. It just opens the approval signature
                        // dialog; the approval itself happens in ConfirmApprove.
                        if (_isAdmin)
                        {
                            b.OpenElement(305, "button");
                            b.AddAttribute(306, "class", "btn btn-ghost btn-sm");
                            b.AddAttribute(307, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialog = Dialog.Approve));
                            b.AddAttribute(308, "disabled", _busy);
                            b.AddContent(309, "Approve v");
                            b.AddContent(310, v.Version);
                            b.AddContent(311, "…");
                            b.CloseElement();
                        }
                        // Discard is offered only when the recipe has more than one version, so a
                        // draft that is the recipe's only version has no discard button.
                        if (m.Versions.Count > 1)
                        {
                            b.OpenElement(312, "button");
                            b.AddAttribute(313, "class", "btn btn-ghost btn-sm text-error");
                            b.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardDraft));
                            b.AddAttribute(315, "disabled", _busy);
                            b.AddContent(316, "Discard draft");
                            b.CloseElement();
                        }
                        b.CloseElement();
                        if (!_isAdmin)
                        {
                            b.AddMarkupContent(317, "<p class=\"form-hint\">An Admin approves the draft (with an electronic signature) before it can be downloaded.</p>");
                        }
                    }
                    else if (!string.IsNullOrEmpty(v.Hash))
                    {
                        b.OpenElement(318, "p");
                        b.AddAttribute(319, "class", "form-hint");
                        b.AddAttribute(320, "style", "word-break:break-all;");
                        b.AddContent(321, "Approved content SHA-256 ");
                        b.AddContent(322, v.Hash);
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();

                // The download history appears only when Select fetched at least one entry.
                if (_downloads.Count > 0)
                {
                    b.OpenElement(323, "section");
                    b.AddAttribute(324, "class", "glass-card");
                    b.AddAttribute(325, "style", "margin-top:1rem;");
                    b.AddMarkupContent(326, "<div class=\"card-header\"><h3>Downloads</h3></div>");
                    b.OpenElement(327, "div");
                    b.AddAttribute(328, "class", "card-body");
                    b.OpenElement(329, "div");
                    b.AddAttribute(330, "class", "data-table-wrapper");
                    b.OpenElement(331, "table");
                    b.AddAttribute(332, "class", "data-table compact");
                    b.AddMarkupContent(333, "<thead><tr><th>When</th><th>Version</th><th>By</th><th>Result</th><th class=\"col-opt\">Reason</th></tr></thead>");
                    b.OpenElement(334, "tbody");
                    foreach (var dl in _downloads)
                    {
                        b.OpenElement(335, "tr");
                        b.OpenElement(336, "td");
                        b.AddContent(337, dl.StartedAt.ToLocalTime().ToString("dd MMM HH:mm:ss"));
                        b.CloseElement();
                        b.OpenElement(338, "td");
                        b.AddContent(339, "v");
                        b.AddContent(340, dl.Version);
                        b.CloseElement();
                        b.OpenElement(341, "td");
                        b.AddContent(342, dl.UserName);
                        b.CloseElement();
                        b.OpenElement(343, "td");
                        b.OpenElement(344, "span");
                        b.AddAttribute(345, "class", "dl-status s-" + dl.Status.ToLowerInvariant());
                        b.AddContent(346, dl.Status);
                        b.CloseElement();
                        b.AddContent(347, " ");
                        // Shows written results over all results; a download that wrote 3 of 5
                        // tags shows "3/5".
                        b.AddContent(348, dl.Results.Count(x => x.Written));
                        b.AddContent(349, "/");
                        b.AddContent(350, dl.Results.Count);
                        b.CloseElement();
                        b.OpenElement(351, "td");
                        b.AddAttribute(352, "class", "col-opt text-muted");
                        b.AddAttribute(353, "style", "font-size:0.8rem;");
                        b.AddContent(354, dl.Reason);
                        b.CloseElement();
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }
            }

            // Change report.
            b.OpenElement(355, "section");
            b.AddAttribute(356, "class", "glass-card");
            b.AddAttribute(357, "style", "margin-top:1rem;");
            b.OpenElement(358, "div");
            b.AddAttribute(359, "class", "card-header");
            b.AddMarkupContent(360, "<h3>Recipe-change report</h3>");
            b.OpenElement(361, "div");
            b.AddAttribute(362, "class", "btn-group");
            b.AddAttribute(363, "style", "gap:0.4rem;align-items:center;");
            b.OpenElement(364, "input");
            b.AddAttribute(365, "type", "date");
            b.AddAttribute(366, "class", "form-control form-control-sm");
            b.AddAttribute(367, "style", "width:auto;");
            b.AddAttribute(368, "aria-label", "From");
            // Date inputs exchange values as yyyy-MM-dd, so both directions use that format with
            // the invariant culture.
            b.AddAttribute(369, "value", BindConverter.FormatValue(_reportFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.AddAttribute(370, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime d) => _reportFrom = d, _reportFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(371, "input");
            b.AddAttribute(372, "type", "date");
            b.AddAttribute(373, "class", "form-control form-control-sm");
            b.AddAttribute(374, "style", "width:auto;");
            b.AddAttribute(375, "aria-label", "To");
            b.AddAttribute(376, "value", BindConverter.FormatValue(_reportTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.AddAttribute(377, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime d) => _reportTo = d, _reportTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(378, "button");
            b.AddAttribute(379, "class", "btn btn-ghost btn-sm");
            b.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReport));
            b.AddContent(381, "Show");
            b.CloseElement();
            b.OpenElement(382, "button");
            b.AddAttribute(383, "class", "btn btn-ghost btn-sm");
            b.AddAttribute(384, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReportPdf));
            b.AddContent(385, "PDF");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(386, "div");
            b.AddAttribute(387, "class", "card-body");
            // There are three states: not yet requested (null), requested with no events, and a
            // list of events.
            if (_report == null)
            {
                b.AddMarkupContent(388, "<p class=\"text-muted\" style=\"margin:0;font-size:0.85rem;\">Drafts, approvals (with every setpoint change) and downloads for the period.</p>");
            }
            else if (_report.Count == 0)
            {
                b.AddMarkupContent(389, "<p class=\"text-muted\" style=\"margin:0;font-size:0.85rem;\">No recipe changes or downloads in this period.</p>");
            }
            else
            {
                b.OpenElement(390, "ol");
                b.AddAttribute(391, "class", "log-entries");
                foreach (var ev in _report)
                {
                    b.OpenElement(392, "li");
                    b.OpenElement(393, "div");
                    b.AddAttribute(394, "class", "log-entry-meta");
                    b.OpenElement(395, "span");
                    b.AddAttribute(396, "class", "log-time");
                    b.AddContent(397, ev.At.ToLocalTime().ToString("dd MMM HH:mm"));
                    b.CloseElement();
                    b.OpenElement(398, "span");
                    b.AddAttribute(399, "class", "log-cat");
                    b.AddContent(400, ev.Kind);
                    b.CloseElement();
                    b.OpenElement(401, "strong");
                    b.AddContent(402, ev.RecipeName);
                    b.AddContent(403, " v");
                    b.AddContent(404, ev.Version);
                    b.CloseElement();
                    b.OpenElement(405, "span");
                    b.AddAttribute(406, "class", "text-muted");
                    b.AddContent(407, ev.User);
                    b.CloseElement();
                    b.CloseElement();
                    if (!string.IsNullOrEmpty(ev.Detail))
                    {
                        b.OpenElement(408, "div");
                        b.AddAttribute(409, "class", "log-text");
                        b.AddContent(410, ev.Detail);
                        b.CloseElement();
                    }
                    if (ev.Changes.Count > 0)
                    {
                        b.OpenElement(411, "ul");
                        b.AddAttribute(412, "class", "recipe-changes");
                        // At most the first 20 setpoint changes are listed for each event.
                        foreach (var change in ev.Changes.Take(20))
                        {
                            b.OpenElement(413, "li");
                            b.AddContent(414, change);
                            b.CloseElement();
                        }
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
            b.CloseElement();

            // Approval signature.
            b.OpenComponent<ESignDialog>(415);
            b.AddComponentParameter(416, "Show", _dialog == Dialog.Approve);
            b.AddComponentParameter(417, "Title", "Approve recipe version");
            b.AddComponentParameter(418, "Meaning", "Approved");
            b.AddComponentParameter(419, "ConfirmText", "Approve");
            b.AddComponentParameter(420, "Busy", _busy);
            b.AddComponentParameter(421, "Error", _dialogError);
            b.AddComponentParameter(422, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, ConfirmApprove));
            b.AddComponentParameter(423, "OnCancel", EventCallback.Factory.Create(this, CloseDialog));
            b.AddComponentParameter(424, "ReasonPlaceholder", "e.g. Changeover trial passed, CR-118");
            b.AddAttribute(425, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenElement(426, "p");
                c.AddAttribute(427, "style", "font-size:0.85rem;margin-top:0;");
                // The null-conditionals let this content build even when no recipe or version is
                // selected.
                c.AddContent(428, _recipe?.Name);
                c.AddContent(429, " v");
                c.AddContent(430, _version?.Version);
                c.AddContent(431, ": ");
                c.AddContent(432, _version?.Parameters.Count ?? 0);
                c.AddContent(433, " parameter(s). After approval it becomes the version operators download; the current approved version is superseded.");
                c.CloseElement();
            }));
            b.CloseComponent();

            // Download signature with the preview.
            b.OpenComponent<ESignDialog>(434);
            b.AddComponentParameter(435, "Show", _dialog == Dialog.Download);
            b.AddComponentParameter(436, "Title", "Download recipe to the PLC");
            b.AddComponentParameter(437, "Meaning", "Performed");
            b.AddComponentParameter(438, "ConfirmText", "Download");
            b.AddComponentParameter(439, "Danger", true);
            b.AddComponentParameter(440, "Busy", _busy);
            b.AddComponentParameter(441, "Error", _dialogError);
            // Download stays disabled until the preview has loaded and no row reports a problem.
            b.AddComponentParameter(442, "ConfirmDisabled", _preview == null || _preview.Any(p => p.Problem.Length > 0));
            b.AddComponentParameter(443, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, ConfirmDownload));
            b.AddComponentParameter(444, "OnCancel", EventCallback.Factory.Create(this, CloseDialog));
            b.AddComponentParameter(445, "ReasonPlaceholder", "e.g. Changeover to PET 500 ml, order 4471");
            b.AddAttribute(446, "ChildContent", (RenderFragment)(c =>
            {
                // While the preview is loading, or after it failed, only a loading placeholder is
                // shown.
                if (_preview == null)
                {
                    c.AddMarkupContent(447, "<div class=\"skeleton skeleton-text\"></div>");
                    return;
                }
                c.AddMarkupContent(448, "<p style=\"font-size:0.85rem;margin-top:0;\">These setpoints are written now, in order, each read back. The download stops at the first failure.</p>");
                c.OpenElement(449, "div");
                c.AddAttribute(450, "class", "data-table-wrapper");
                c.AddAttribute(451, "style", "max-height:280px;overflow:auto;");
                c.OpenElement(452, "table");
                c.AddAttribute(453, "class", "data-table compact");
                c.AddMarkupContent(454, "<thead><tr><th>Tag</th><th class=\"num\">Now</th><th class=\"num\">New</th><th></th></tr></thead>");
                c.OpenElement(455, "tbody");
                foreach (var row in _preview)
                {
                    c.OpenElement(456, "tr");
                    c.AddAttribute(457, "class", row.Problem.Length > 0 ? "row-bad" : "");
                    c.OpenElement(458, "td");
                    c.AddAttribute(459, "class", "font-mono");
                    c.AddAttribute(460, "style", "font-size:0.78rem;");
                    c.AddContent(461, row.Tag);
                    c.CloseElement();
                    c.OpenElement(462, "td");
                    c.AddAttribute(463, "class", "num");
                    // A null current value, one the preview could not read, shows as "N/A".
                    c.AddContent(464, row.Current?.ToString("G8") ?? "N/A");
                    c.CloseElement();
                    c.OpenElement(465, "td");
                    c.AddAttribute(466, "class", "num");
                    c.OpenElement(467, "strong");
                    c.AddContent(468, row.Target.ToString("G8"));
                    c.CloseElement();
                    c.AddContent(469, " ");
                    c.AddContent(470, row.Unit);
                    c.CloseElement();
                    c.OpenElement(471, "td");
                    c.AddAttribute(472, "style", "font-size:0.78rem;");
                    // The last column shows the problem text if there is one, otherwise whether
                    // the new value changes the current one.
                    c.AddContent(473, row.Problem.Length > 0 ? row.Problem : row.Changes ? "changes" : "same");
                    c.CloseElement();
                    c.CloseElement();
                }
                c.CloseElement();
                c.CloseElement();
                c.CloseElement();
                if (_preview.Any(p => p.Problem.Length > 0))
                {
                    c.AddMarkupContent(474, "<div class=\"alert alert-error\" style=\"font-size:0.84rem;\">Fix the flagged parameters before downloading.</div>");
                }
            }));
            b.CloseComponent();

            // Result of the last download, tag by tag.
            if (_lastDownload != null)
            {
                var last = _lastDownload;
                b.OpenComponent<Modal>(475);
                b.AddComponentParameter(476, "Show", true);
                b.AddComponentParameter(477, "Title", "Download " + last.Status.ToLowerInvariant());
                b.AddComponentParameter(478, "OnClose", EventCallback.Factory.Create(this, () => { _lastDownload = null; }));
                b.AddAttribute(479, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenElement(480, "div");
                    c.AddAttribute(481, "class", "data-table-wrapper");
                    c.OpenElement(482, "table");
                    c.AddAttribute(483, "class", "data-table compact");
                    c.AddMarkupContent(484, "<thead><tr><th>Tag</th><th class=\"num\">Before</th><th class=\"num\">Target</th><th class=\"num\">Read back</th><th>Result</th></tr></thead>");
                    c.OpenElement(485, "tbody");
                    foreach (var res in last.Results)
                    {
                        c.OpenElement(486, "tr");
                        c.AddAttribute(487, "class", res.Written ? "" : "row-bad");
                        c.OpenElement(488, "td");
                        c.AddAttribute(489, "class", "font-mono");
                        c.AddAttribute(490, "style", "font-size:0.78rem;");
                        c.AddContent(491, res.Tag);
                        c.CloseElement();
                        c.OpenElement(492, "td");
                        c.AddAttribute(493, "class", "num");
                        c.AddContent(494, res.Before?.ToString("G8") ?? "N/A");
                        c.CloseElement();
                        c.OpenElement(495, "td");
                        c.AddAttribute(496, "class", "num");
                        c.AddContent(497, res.Target.ToString("G8"));
                        c.CloseElement();
                        c.OpenElement(498, "td");
                        c.AddAttribute(499, "class", "num");
                        c.AddContent(500, res.ReadBack?.ToString("G8") ?? "N/A");
                        c.CloseElement();
                        c.OpenElement(501, "td");
                        c.AddAttribute(502, "style", "font-size:0.78rem;");
                        // A tag that was not written shows its message. A written tag shows
                        // "verified" when Verified is true and "written" when it is not.
                        c.AddContent(503, res.Written ? res.Verified ? "verified" : "written" : res.Message);
                        c.CloseElement();
                        c.CloseElement();
                    }
                    c.CloseElement();
                    c.CloseElement();
                    c.CloseElement();
                }));
                b.CloseComponent();
            }
        }

        /// <summary>
        /// Admin implies write access, and Operator grants write access without approval. Products
        /// load first; a failure there is swallowed so the rest of the page still loads. After the
        /// list loads, the recipe named in the query is opened, otherwise the first listed one.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (AuthState != null)
            {
                var u = (await AuthState).User;
                _isAdmin = u.IsInRole("Admin");
                _canWrite = _isAdmin || u.IsInRole("Operator");
            }
            try
            {
                var products = await Api.GetProductsAsync();
                if (products.Success && products.Data != null) _products = products.Data;
            }
            catch { /* the picker still works with 'no product' */ }
            await LoadList();
            if (QueryId is { } id) await Select(id);
            else if (_list.Count > 0) await Select(_list[0].Id);
        }

        /// <summary>
        /// On failure the previous list is kept and the server message or exception text goes to
        /// the alert.
        /// </summary>
        private async Task LoadList()
        {
            try
            {
                var r = await Api.GetRecipesAsync(_showArchived);
                if (r.Success && r.Data != null) _list = r.Data;
                else Show(r.Message, false);
            }
            catch (Exception ex) { Show(ex.Message, false); }
        }

        /// <summary>
        /// Closes the new and header forms before fetching. If the fetch reports failure, the
        /// previously selected recipe stays on screen and the message is shown.
        /// </summary>
        private async Task Select(int id)
        {
            _newOpen = false;
            _headerOpen = false;
            var r = await Api.GetRecipeAsync(id);
            if (!r.Success || r.Data == null) { Show(r.Message, false); return; }
            _recipe = r.Data;
            // A separate header copy, so edits in the forms do not change _recipe until a save and
            // reload.
            _edit = new RecipeDto
            {
                Id = _recipe.Id, Name = _recipe.Name, ProductId = _recipe.ProductId,
                Description = _recipe.Description, Archived = _recipe.Archived
            };
            // Open on the draft if there is one, otherwise the approved version.
            SelectVersion(Draft ?? Approved ?? _recipe.Versions.FirstOrDefault());

            // The download history is best effort; any error leaves an empty list, which hides the
            // Downloads section.
            try
            {
                var h = await Api.GetRecipeDownloadsAsync(id);
                _downloads = h.Data ?? new List<RecipeDownloadDto>();
            }
            catch { _downloads = new List<RecipeDownloadDto>(); }
        }

        /// <summary>
        /// Null is accepted; it clears the active version and leaves an empty working copy and
        /// note.
        /// </summary>
        private void SelectVersion(RecipeVersionDto? v)
        {
            _version = v;
            // A working copy, so editing the draft doesn't change the approved one.
            _draftParams = v?.Parameters.Select(p => new RecipeParameterDto
            {
                Tag = p.Tag, Value = p.Value, Note = p.Note,
                Unit = p.Unit, Description = p.Description
            }).ToList() ?? new List<RecipeParameterDto>();
            // "Created" is the seeded reason; treat it as no note not to repeat it.
            _draftNote = v?.Status == "Draft" && v.ChangeNote != "Created" ? v.ChangeNote : "";
        }

        /// <summary>
        /// Replaces _edit with a blank header, so unsaved header edits for the selected recipe are
        /// dropped.
        /// </summary>
        private void OpenNew() { _edit = new RecipeDto(); _newOpen = true; }

        /// <summary>
        /// On success the new recipe is selected after the list reloads; the server message is
        /// shown whether the call succeeds or fails.
        /// </summary>
        private async Task CreateRecipe()
        {
            _busy = true;
            try
            {
                var r = await Api.CreateRecipeAsync(_edit);
                Show(r.Message, r.Success);
                if (r.Success && r.Data != null) { await LoadList(); await Select(r.Data.Id); }
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Sends the whole _edit header, then reloads so the list and detail show the saved values.
        /// </summary>
        private async Task SaveHeader()
        {
            var r = await Api.UpdateRecipeAsync(_edit);
            Show(r.Message, r.Success);
            if (r.Success) { await LoadList(); await Select(_edit.Id); }
        }

        /// <summary>
        /// The draft is seeded with a copy of the approved version's parameters, or those of the
        /// first version if none is approved, or with nothing.
        /// </summary>
        private async Task NewDraft()
        {
            // From the approved version when there is one: a draft that copies it.
            var from = Approved ?? _recipe!.Versions.FirstOrDefault();
            var r = await Api.SaveRecipeDraftAsync(_recipe!.Id,
                new RecipeDraftRequest { Parameters = from?.Parameters ?? new(), ChangeNote = "" });
            if (!r.Success)
            {
                // A new recipe starts empty and "create draft" fails on no
                // parameters: that is fine here because the operator is about to
                // fill it in. Only a real error is shown.
                if ((from?.Parameters.Count ?? 0) > 0) { Show(r.Message, false); return; }
            }
            // Reached only when the seed had no parameters. The hint is shown in the success style
            // and the recipe is not reloaded.
            if (!r.Success) { Show("Add the recipe's parameters, then save the draft.", true); return; }
            // Reloading picks up the new draft, which SelectVersion then opens because drafts are
            // preferred.
            await Select(_recipe.Id);
        }

        /// <summary>
        /// Clears the picker first. Blank tags, and tags already in the working copy ignoring case,
        /// are then ignored, so no duplicates are added.
        /// </summary>
        private async Task AddParam(string tag)
        {
            _addTag = "";
            if (string.IsNullOrWhiteSpace(tag) ||
                _draftParams.Any(p => p.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))) return;
            // When the catalog knows the tag, its exact name, unit and description are used.
            // Otherwise the picked text is kept with an empty unit and description.
            var def = (await Catalog.GetAsync(false)).FirstOrDefault(t =>
                t.Name.Equals(tag, StringComparison.OrdinalIgnoreCase));
            _draftParams.Add(new RecipeParameterDto
            {
                Tag = def?.Name ?? tag,
                Unit = def?.Unit ?? "",
                Description = def?.Description ?? ""
            });
        }

        /// <summary>
        /// Sends the working copy and the change note. A successful save reloads, which rebuilds
        /// the working copy from the saved draft.
        /// </summary>
        private async Task SaveDraft()
        {
            _busy = true;
            try
            {
                var r = await Api.SaveRecipeDraftAsync(_recipe!.Id,
                    new RecipeDraftRequest { Parameters = _draftParams, ChangeNote = _draftNote });
                Show(r.Message, r.Success);
                if (r.Success) { await LoadList(); await Select(_recipe.Id); }
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// A browser confirm comes first; answering no leaves the draft untouched.
        /// </summary>
        private async Task DiscardDraft()
        {
            if (!await JS.InvokeAsync<bool>("confirm", "Discard this draft?")) return;
            var r = await Api.DiscardRecipeDraftAsync(_recipe!.Id);
            Show(r.Message, r.Success);
            if (r.Success) { await LoadList(); await Select(_recipe.Id); }
        }

        /// <summary>
        /// Approves whichever version is active. On failure the dialog stays open with the message;
        /// on success it closes and the page reloads so the new approved version shows.
        /// </summary>
        private async Task ConfirmApprove((string Password, string Meaning) sig)
        {
            _busy = true;
            try
            {
                var r = await Api.ApproveRecipeAsync(_recipe!.Id, _version!.Version, sig.Password, sig.Meaning);
                if (!r.Success) { _dialogError = r.Message; return; }
                CloseDialog(); Show(r.Message, true);
                await LoadList(); await Select(_recipe!.Id);
            }
            catch (Exception ex) { _dialogError = ex.Message; }
            finally { _busy = false; }
        }

        /// <summary>Opens the download dialog with a preview loaded, so the
        /// operator sees what will be written before confirming.</summary>
        private async Task OpenDownload(int version)
        {
            // The preview and the error are cleared before the dialog opens, so it shows the
            // loading state rather than data from an earlier opening.
            _downloadVersion = version;
            _preview = null;
            _dialogError = null;
            _dialog = Dialog.Download;
            var r = await Api.PreviewRecipeAsync(_recipe!.Id, version);
            // On failure _preview stays null, so the error shows in the dialog and Download
            // remains disabled.
            if (r.Success) _preview = r.Data; else _dialogError = r.Message;
        }

        /// <summary>
        /// Downloads the version recorded by OpenDownload, not the version tab active now.
        /// </summary>
        private async Task ConfirmDownload((string Password, string Meaning) sig)
        {
            _busy = true;
            try
            {
                var r = await Api.DownloadRecipeAsync(_recipe!.Id, _downloadVersion, sig.Password, sig.Meaning);
                // A response without per-tag results is treated as a dialog error and leaves the
                // dialog open.
                if (r.Data == null) { _dialogError = r.Message; return; }
                CloseDialog();
                // A failed download still changed the PLC as far as it got: the
                // per-tag result is shown in detail.
                Show(r.Message, r.Success);
                _lastDownload = r.Data;
                await LoadList(); await Select(_recipe!.Id);
            }
            catch (Exception ex) { _dialogError = ex.Message; }
            finally { _busy = false; }
        }

        /// <summary>
        /// The end date gets one extra day, so a To of day N sends midnight at the start of day N+1
        /// and the whole of day N is included. Both ends are sent as UTC.
        /// </summary>
        private async Task LoadReport()
        {
            // Submitted as local, sent as UTC.
            var r = await Api.GetRecipeReportAsync(_reportFrom.ToUniversalTime(), _reportTo.AddDays(1).ToUniversalTime());
            // A failed request leaves any earlier report on screen and shows the message in the
            // page alert.
            if (r.Success) _report = r.Data; else Show(r.Message, false);
        }

        /// <summary>The change report for the period as a PDF download.</summary>
        private async Task ReportPdf()
        {
            try
            {
                var bytes = await Api.GetRecipeReportPdfAsync(_reportFrom.ToUniversalTime(), _reportTo.AddDays(1).ToUniversalTime());
                await JS.InvokeVoidAsync("torroriaDownload",
                    $"recipe-changes_{DateTime.Now:yyyyMMdd}.pdf", "application/pdf", Convert.ToBase64String(bytes));
            }
            catch (Exception ex) { Show("Report failed: " + ex.Message, false); }
        }

        /// <summary>
        /// Clearing the error here means the next dialog opens without the previous message.
        /// </summary>
        private void CloseDialog() { _dialog = Dialog.None; _dialogError = null; }
        /// <summary>
        /// The ok flag picks the success or error alert style.
        /// </summary>
        private void Show(string? m, bool ok) { _msg = m; _ok = ok; }
    }
}
