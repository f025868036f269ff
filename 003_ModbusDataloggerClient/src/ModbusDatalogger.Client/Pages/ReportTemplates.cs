/*
 * Renders an engineering page with two cards: one edits the branding settings applied to generated
 * reports (title, company, header and footer text, logo and display toggles), the other lists,
 * edits, runs and deletes scheduled reports. OnInitializedAsync loads settings, devices, presets
 * and schedules through ApiClient, then may open the editor pre-filled from a ?preset= query
 * value. BuildRenderTree builds the markup directly with RenderTreeBuilder calls, splitting the
 * work across helper methods, and field changes made by bound inputs and click handlers drive the
 * next render. EditingSchedule decides whether the schedule card shows the editor or the list, and
 * each card's status alert is fed by its own Ok/Msg field pair.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using ModbusDatalogger.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Layout;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Reachable at /engineering/reports only for users in the Admin or Operator role, and rendered
/// inside EngineeringLayout.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/engineering/reports")]
[Microsoft.AspNetCore.Authorization.Authorize(Roles = "Admin,Operator")]
[Microsoft.AspNetCore.Components.Layout(typeof(EngineeringLayout))]
public class ReportTemplates : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Shell is checked for the ScheduledReports feature, which gates the New schedule button, the
    /// info notice and the preset hand-off in OnInitializedAsync.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private ShellState Shell { get; set; } = null!;
    /// <summary>
    /// Every load and save goes through Api, and each call sits inside a try, so a failed request
    /// shows a message or keeps the previous data instead of breaking the render.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// Starts as an empty object so the branding form can render before loading finishes; it is
    /// replaced wholesale by the loaded copy and again by the copy returned after a save, and the
    /// binder lambdas read the field each time so they follow the replacement.
    /// </summary>
    ReportSettings Settings = new();
    /// <summary>
    /// True only while SaveSettings awaits the API; it disables the save button and shows the
    /// spinner.
    /// </summary>
    bool SavingSettings;
    /// <summary>
    /// SettingsOk picks success or error styling for SettingsMsg, and SchedOk does the same for
    /// SchedMsg; an alert is drawn only while its message string is non-empty, so setting it to
    /// null hides it.
    /// </summary>
    bool SettingsOk;
    bool SchedOk;
    string? SettingsMsg;
    string? SchedMsg;

    /// <summary>
    /// The three lists start empty so the editor's dropdowns and the table can render before
    /// loading; each is swapped for the API's list only when the call succeeds with data.
    /// </summary>
    List<ReportSchedule> Schedules = new();
    List<ReportConnection> Connections = new();
    List<ReportPresetDto> Presets = new();
    /// <summary>
    /// Null means the schedule card shows the table or the empty state; non-null shows the editor
    /// bound to this object and hides the New schedule button. It is either a fresh object or one
    /// taken straight from Schedules.
    /// </summary>
    ReportSchedule? EditingSchedule;

    
    /// <summary>
    /// Bound from the query string, so /engineering/reports?preset=5 sets it to 5; it is read only
    /// in OnInitializedAsync, to open a new schedule tied to that preset.
    /// </summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "preset")]
    public int? QueryPreset { get; set; }

    /// <summary>
    /// String adapter for the preset select, which binds strings while PresetId is a nullable int.
    /// Null shows as an empty string; on change a value like "7" becomes 7, and anything that
    /// doesn't parse, such as the None option, becomes null. With no schedule open the setter does
    /// nothing.
    /// </summary>
    string PresetValue
    {
        get => EditingSchedule?.PresetId?.ToString() ?? string.Empty;
        set { if (EditingSchedule is not null) EditingSchedule.PresetId = int.TryParse(value, out var p) ? p : null; }
    }

    /// <summary>
    /// Same adapter for the device select: ConnectionId 3 shows as "3", and choosing All devices
    /// fails the parse and stores null.
    /// </summary>
    string ConnectionValue
    {
        get => EditingSchedule?.ConnectionId?.ToString() ?? "";
        set { if (EditingSchedule is not null) EditingSchedule.ConnectionId = int.TryParse(value, out var c) ? c : null; }
    }

    /// <summary>
    /// Sequence numbers are fixed literals, and Blazor's diff matches frames between renders by
    /// them, so each call site keeps its own number. The helpers use separate ranges (branding from
    /// 7, schedules from 122, editor 142–305, table from 307), and the 121 here sits between them;
    /// a new element needs a number not used elsewhere in this class.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title is a child fragment rendered with its own builder, so its sequence 2 doesn't
        // collide with the page's numbers.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Report templates | SENTRIQ Engineering")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<div class=\"page-intro\"><p class=\"text-muted\">Operators run and export reports from <a href=\"/reports\">Runtime → Reports</a>; everything they produce uses the settings below.</p></div>\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "eng-grid");
        BuildBrandingCard(builder);
        builder.AddMarkupContent(121, "\n\n");
        BuildSchedulesCard(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the branding form. Each input follows Blazor's bind pattern: the value attribute
    /// shows the current Settings field, the onchange binder writes the edited value back into
    /// Settings, and SetUpdatesAttributeName tells the renderer which attribute that event updates.
    /// Nothing is sent to the server until Save branding calls SaveSettings.
    /// </summary>
    void BuildBrandingCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "glass-card");
        builder.AddMarkupContent(9, "<div class=\"card-header\"><h3>Branding</h3>\n<span class=\"card-header-meta\">PDF &amp; Excel header, footer and logo</span></div>\n");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body");

        // The alert appears only after SaveSettings or OnLogoSelected sets SettingsMsg;
        // role=status lets screen readers announce it.
        if (!string.IsNullOrEmpty(SettingsMsg))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "alert " + (SettingsOk ? "alert-success" : "alert-error"));
            builder.AddAttribute(14, "role", "status");
            builder.AddContent(15, SettingsMsg);
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "form-group");
        builder.AddMarkupContent(18, "<label class=\"form-label\" for=\"rt-title\">Report title</label>\n");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "id", "rt-title");
        builder.AddAttribute(21, "class", "form-control");
        // The 150-character limit is enforced by the browser field; nothing in this class checks
        // the length again.
        builder.AddAttribute(22, "maxlength", "150");
        builder.AddAttribute(23, "placeholder", "Torroria SENTRIQ Report");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(Settings.Title));
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, v => Settings.Title = v, Settings.Title));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "form-group");
        builder.AddMarkupContent(29, "<label class=\"form-label\" for=\"rt-company\">Company name</label>\n");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "id", "rt-company");
        builder.AddAttribute(32, "class", "form-control");
        builder.AddAttribute(33, "maxlength", "150");
        builder.AddAttribute(34, "placeholder", "Your Company Pvt. Ltd.");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(Settings.CompanyName));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, v => Settings.CompanyName = v, Settings.CompanyName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "form-group");
        builder.AddMarkupContent(40, "<label class=\"form-label\" for=\"rt-header\">Header text</label>\n");
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "id", "rt-header");
        builder.AddAttribute(43, "class", "form-control");
        // Header and footer allow 300 characters, twice the title's limit, again only through the
        // browser field.
        builder.AddAttribute(44, "maxlength", "300");
        builder.AddAttribute(45, "placeholder", "Sub-title shown under the report title");
        builder.AddAttribute(46, "value", BindConverter.FormatValue(Settings.HeaderText));
        builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, v => Settings.HeaderText = v, Settings.HeaderText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "form-group");
        builder.AddMarkupContent(51, "<label class=\"form-label\" for=\"rt-footer\">Footer text</label>\n");
        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "id", "rt-footer");
        builder.AddAttribute(54, "class", "form-control");
        builder.AddAttribute(55, "maxlength", "300");
        builder.AddAttribute(56, "placeholder", "e.g. Confidential. For internal use only.");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(Settings.FooterText));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, v => Settings.FooterText = v, Settings.FooterText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n\n");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "form-group");
        builder.AddMarkupContent(62, "<label class=\"form-label\">Company logo</label>\n");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "logo-field");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "logo-preview");
        // The preview builds a data URI from the stored base64; when no MIME type is stored it
        // assumes image/png, the same fallback OnLogoSelected uses.
        if (!string.IsNullOrEmpty(Settings.LogoBase64))
        {
            builder.OpenElement(67, "img");
            builder.AddAttribute(68, "src", "data:" + (Settings.LogoMimeType ?? "image/png") + ";base64," + Settings.LogoBase64);
            builder.AddAttribute(69, "alt", "Report logo");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(70, "<span class=\"text-muted\">No logo</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "logo-actions");
        // Picking a file raises OnLogoSelected; accept only narrows what the browser's file dialog
        // offers, and the size limit is checked in the handler.
        builder.OpenComponent<InputFile>(74);
        builder.AddComponentParameter(75, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnLogoSelected));
        builder.AddComponentParameter(76, "accept", "image/png,image/jpeg,image/gif");
        builder.AddComponentParameter(77, "class", "form-control form-control-sm");
        builder.CloseComponent();
        // Remove logo is offered only while a logo is present; clicking it empties LogoBase64, so
        // on the next render this button disappears and the preview shows No logo.
        if (!string.IsNullOrEmpty(Settings.LogoBase64))
        {
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveLogo));
            builder.AddAttribute(81, "type", "button");
            builder.AddContent(82, "Remove logo");
            builder.CloseElement();
        }
        // The 1 MB stated here matches the 1024 × 1024 byte limit checked in OnLogoSelected.
        builder.AddMarkupContent(83, "<span class=\"form-hint\">PNG/JPG/GIF, up to 1 MB.</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n\n");

        builder.AddMarkupContent(85, "<div class=\"form-section-title\">Show on every report</div>\n");
        builder.OpenElement(86, "label");
        builder.AddAttribute(87, "class", "form-check mb-1");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "checkbox");
        // Checkboxes bind the checked attribute instead of value, so the binder converts it to and
        // from the bool field.
        builder.AddAttribute(90, "checked", BindConverter.FormatValue(Settings.ShowGeneratedTimestamp));
        builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, v => Settings.ShowGeneratedTimestamp = v, Settings.ShowGeneratedTimestamp));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(92, " ");
        builder.AddMarkupContent(93, "<span>\"Generated\" timestamp</span>");
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n");

        builder.OpenElement(95, "label");
        builder.AddAttribute(96, "class", "form-check mb-1");
        builder.OpenElement(97, "input");
        builder.AddAttribute(98, "type", "checkbox");
        builder.AddAttribute(99, "checked", BindConverter.FormatValue(Settings.ShowFilterSummary));
        builder.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, v => Settings.ShowFilterSummary = v, Settings.ShowFilterSummary));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(101, " ");
        builder.AddMarkupContent(102, "<span>Filter summary (dates, aggregation, tags)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n");

        builder.OpenElement(104, "label");
        builder.AddAttribute(105, "class", "form-check");
        builder.OpenElement(106, "input");
        builder.AddAttribute(107, "type", "checkbox");
        builder.AddAttribute(108, "checked", BindConverter.FormatValue(Settings.ShowPageNumbers));
        builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, v => Settings.ShowPageNumbers = v, Settings.ShowPageNumbers));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(110, " ");
        builder.AddMarkupContent(111, "<span>Page numbers</span>");
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n\n");

        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "form-actions");
        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "class", "btn btn-primary");
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
        // Disabled while a save is in flight so a second click can't start another request; Blazor
        // re-renders when an event handler first awaits, so the spinner shows during the call.
        builder.AddAttribute(118, "disabled", SavingSettings);
        if (SavingSettings)
        {
            builder.AddMarkupContent(119, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddMarkupContent(120, " Save branding\n");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the schedule card. The feature check runs once per render and controls both the New
    /// schedule button and the info notice; the body then shows one of the editor, the empty state
    /// or the table, with the editor winning whenever EditingSchedule is set.
    /// </summary>
    void BuildSchedulesCard(RenderTreeBuilder builder)
    {
        var scheduledReports = Shell.HasFeature("ScheduledReports");

        builder.OpenElement(122, "section");
        builder.AddAttribute(123, "class", "glass-card");
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "card-header");
        builder.AddMarkupContent(126, "<h3>Scheduled reports</h3>");
        // The button is hidden while editing, so starting a new schedule can't replace one being
        // edited, and hidden entirely without the feature.
        if (EditingSchedule is null && scheduledReports)
        {
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSchedule));
            builder.OpenComponent<ModbusDatalogger.Client.Components.Shell.Icon>(130);
            builder.AddComponentParameter(131, "Name", "plus");
            builder.AddComponentParameter(132, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(133, " New schedule");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n");

        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "class", "card-body");
        // The notice sits above the body; the editor, empty state or table below still render as
        // usual.
        if (!scheduledReports)
        {
            builder.AddMarkupContent(137, "<div class=\"alert alert-info\">Automatic emailed reports are part of the Plant edition.</div>");
        }
        if (!string.IsNullOrEmpty(SchedMsg))
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "alert " + (SchedOk ? "alert-success" : "alert-error"));
            builder.AddAttribute(140, "role", "status");
            builder.AddContent(141, SchedMsg);
            builder.CloseElement();
        }

        if (EditingSchedule is not null)
        {
            BuildScheduleEditor(builder, EditingSchedule);
        }
        else if (Schedules.Count == 0)
        {
            // Sequence 306 follows the editor's range so it can't clash with it.
            builder.AddMarkupContent(306, "<div class=\"empty-state compact\"><h3>No schedules yet</h3>\n<p>Schedules generate a report automatically and email it, e.g. a daily production summary at 06:00.</p></div>");
        }
        else
        {
            BuildScheduleTable(builder);
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the edit form over s, the same object held in EditingSchedule, so every bound input
    /// writes straight into it; nothing is saved until SaveSchedule. The dropdowns are filled from
    /// Presets and Connections.
    /// </summary>
    void BuildScheduleEditor(RenderTreeBuilder builder, ReportSchedule s)
    {
        // Read once per render: choosing a preset triggers a re-render, and on that pass the
        // device and aggregation selects come out disabled. Disabling doesn't clear ConnectionId
        // or Aggregation, which keep their last values.
        var presetBound = s.PresetId.HasValue;

        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "form-row");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "form-group");
        builder.AddMarkupContent(146, "<label class=\"form-label\" for=\"rs-name\">Name</label>");
        builder.OpenElement(147, "input");
        builder.AddAttribute(148, "id", "rs-name");
        builder.AddAttribute(149, "class", "form-control");
        builder.AddAttribute(150, "value", BindConverter.FormatValue(s.Name));
        builder.AddAttribute(151, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Name = v, s.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n");
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "form-group");
        builder.AddMarkupContent(155, "<label class=\"form-label\" for=\"rs-format\">Format</label>\n");
        builder.OpenElement(156, "select");
        builder.AddAttribute(157, "id", "rs-format");
        builder.AddAttribute(158, "class", "form-control");
        // These options carry no value attribute, so the browser uses their text and Format is
        // stored as "Pdf" or "Excel".
        builder.AddAttribute(159, "value", BindConverter.FormatValue(s.Format));
        builder.AddAttribute(160, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Format = v, s.Format));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(161, "option");
        builder.AddContent(162, "Pdf");
        builder.CloseElement();
        builder.OpenElement(163, "option");
        builder.AddContent(164, "Excel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n");

        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "form-row");
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "form-group");
        builder.AddMarkupContent(170, "<label class=\"form-label\" for=\"rs-freq\">Frequency</label>\n");
        builder.OpenElement(171, "select");
        builder.AddAttribute(172, "id", "rs-freq");
        builder.AddAttribute(173, "class", "form-control");
        builder.AddAttribute(174, "value", BindConverter.FormatValue(s.Frequency));
        // Frequency is stored as the option text, "Hourly", "Daily" or "Weekly"; the table
        // compares against the literal "Hourly".
        builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Frequency = v, s.Frequency));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(176, "option");
        builder.AddContent(177, "Hourly");
        builder.CloseElement();
        builder.OpenElement(178, "option");
        builder.AddContent(179, "Daily");
        builder.CloseElement();
        builder.OpenElement(180, "option");
        builder.AddContent(181, "Weekly");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(182, "\n");
        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "form-group");
        builder.AddMarkupContent(185, "<label class=\"form-label\" for=\"rs-hour\">At hour (0-23)</label>");
        builder.OpenElement(186, "input");
        builder.AddAttribute(187, "id", "rs-hour");
        builder.AddAttribute(188, "type", "number");
        builder.AddAttribute(189, "min", "0");
        builder.AddAttribute(190, "max", "23");
        builder.AddAttribute(191, "class", "form-control");
        // Hour binds through the invariant culture; min and max guide the browser toward 0–23, and
        // the bound int is not clamped in this class.
        builder.AddAttribute(192, "value", BindConverter.FormatValue(s.Hour, CultureInfo.InvariantCulture));
        builder.AddAttribute(193, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Hour = v, s.Hour, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(194, "\n");

        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "form-group");
        builder.AddMarkupContent(197, "<label class=\"form-label\" for=\"rs-preset\">Report preset</label>\n");
        builder.OpenElement(198, "select");
        builder.AddAttribute(199, "id", "rs-preset");
        builder.AddAttribute(200, "class", "form-control");
        // Goes through PresetValue rather than s.PresetId so the string select and the nullable
        // int meet in one place.
        builder.AddAttribute(201, "value", BindConverter.FormatValue(PresetValue));
        builder.AddAttribute(202, "onchange", EventCallback.Factory.CreateBinder(this, v => PresetValue = v, PresetValue));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(203, "option");
        // Whatever text this option ends up carrying, it doesn't parse as an integer, so choosing
        // it makes PresetValue store null.
        builder.AddAttribute(204, "value");
        builder.AddContent(205, "None (every tag of the device below)");
        builder.CloseElement();
        // Each option's value is the preset Id, which matches PresetValue's ToString text so the
        // current preset shows as selected. A shared preset named Line A with 12 tags reads "Line
        // A (shared) · 12 tag(s)". Sequence numbers repeat on every iteration, as Blazor expects
        // inside loops.
        foreach (var preset in Presets)
        {
            builder.OpenElement(206, "option");
            builder.AddAttribute(207, "value", preset.Id);
            builder.AddContent(208, preset.Name);
            builder.AddContent(209, preset.Shared ? " (shared)" : string.Empty);
            builder.AddMarkupContent(210, " · ");
            builder.AddContent(211, preset.TagNames.Count);
            builder.AddContent(212, " tag(s)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(213, "\n");
        builder.AddMarkupContent(214, "<div class=\"form-hint\">Presets are saved on <a href=\"/reports\">Reports → Data export</a>. A preset brings its own tags, device and aggregation; the schedule keeps its data window.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(215, "\n");

        builder.OpenElement(216, "div");
        builder.AddAttribute(217, "class", "form-row");
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "form-group");
        builder.AddMarkupContent(220, "<label class=\"form-label\" for=\"rs-conn\">Device</label>\n");
        builder.OpenElement(221, "select");
        builder.AddAttribute(222, "id", "rs-conn");
        builder.AddAttribute(223, "class", "form-control");
        // Disabled when a preset is bound, since the hint below the preset select says the preset
        // supplies its own device.
        builder.AddAttribute(224, "disabled", presetBound);
        builder.AddAttribute(225, "value", BindConverter.FormatValue(ConnectionValue));
        builder.AddAttribute(226, "onchange", EventCallback.Factory.CreateBinder(this, v => ConnectionValue = v, ConnectionValue));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(227, "option");
        builder.AddAttribute(228, "value");
        builder.AddContent(229, "All devices");
        builder.CloseElement();
        // One option per loaded connection, after the all-devices option that maps to null through
        // ConnectionValue.
        foreach (var connection in Connections)
        {
            builder.OpenElement(230, "option");
            builder.AddAttribute(231, "value", connection.Id);
            builder.AddContent(232, connection.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(233, "\n");
        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "form-group");
        builder.AddMarkupContent(236, "<label class=\"form-label\" for=\"rs-period\">Data window (hours)</label>");
        builder.OpenElement(237, "input");
        builder.AddAttribute(238, "id", "rs-period");
        builder.AddAttribute(239, "type", "number");
        // The browser field asks for at least one hour; a preset hand-off starts the window at the
        // preset's PeriodHours or 24.
        builder.AddAttribute(240, "min", "1");
        builder.AddAttribute(241, "class", "form-control");
        builder.AddAttribute(242, "value", BindConverter.FormatValue(s.PeriodHours, CultureInfo.InvariantCulture));
        builder.AddAttribute(243, "onchange", EventCallback.Factory.CreateBinder(this, v => s.PeriodHours = v, s.PeriodHours, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(244, "\n");
        builder.OpenElement(245, "div");
        builder.AddAttribute(246, "class", "form-group");
        builder.AddMarkupContent(247, "<label class=\"form-label\" for=\"rs-agg\">Aggregation</label>\n");
        builder.OpenElement(248, "select");
        builder.AddAttribute(249, "id", "rs-agg");
        builder.AddAttribute(250, "class", "form-control");
        builder.AddAttribute(251, "disabled", presetBound);
        // The timed buckets store short codes such as "15m" or "1d"; like the device select, this
        // one is disabled while a preset is bound.
        builder.AddAttribute(252, "value", BindConverter.FormatValue(s.Aggregation));
        builder.AddAttribute(253, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Aggregation = v, s.Aggregation));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(254, "option");
        builder.AddAttribute(255, "value");
        builder.AddContent(256, "Raw");
        builder.CloseElement();
        builder.OpenElement(257, "option");
        builder.AddAttribute(258, "value", "1m");
        builder.AddContent(259, "1 min");
        builder.CloseElement();
        builder.OpenElement(260, "option");
        builder.AddAttribute(261, "value", "5m");
        builder.AddContent(262, "5 min");
        builder.CloseElement();
        builder.AddMarkupContent(263, "\n");
        builder.OpenElement(264, "option");
        builder.AddAttribute(265, "value", "15m");
        builder.AddContent(266, "15 min");
        builder.CloseElement();
        builder.OpenElement(267, "option");
        builder.AddAttribute(268, "value", "1h");
        builder.AddContent(269, "1 hour");
        builder.CloseElement();
        builder.OpenElement(270, "option");
        builder.AddAttribute(271, "value", "1d");
        builder.AddContent(272, "1 day");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n");

        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "form-group");
        builder.AddMarkupContent(276, "<label class=\"form-label\" for=\"rs-to\">Recipients</label>\n");
        builder.OpenElement(277, "input");
        builder.AddAttribute(278, "id", "rs-to");
        builder.AddAttribute(279, "class", "form-control");
        builder.AddAttribute(280, "placeholder", "a@plant.example; b@plant.example");
        // Stored exactly as typed; this page doesn't split or check the semicolon-separated list.
        builder.AddAttribute(281, "value", BindConverter.FormatValue(s.Recipients));
        builder.AddAttribute(282, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Recipients = v, s.Recipients));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(283, "\n");
        builder.AddMarkupContent(284, "<div class=\"form-hint\">Semicolon-separated. Empty = the default recipients from <a href=\"/engineering/alarms\">alarm notifications</a> (SMTP is configured there too).</div>");
        builder.CloseElement();
        builder.AddMarkupContent(285, "\n");

        builder.OpenElement(286, "label");
        builder.AddAttribute(287, "class", "form-check");
        builder.OpenElement(288, "input");
        builder.AddAttribute(289, "type", "checkbox");
        // Disabled schedules stay in the table, styled with row-disabled and marked Disabled under
        // the name.
        builder.AddAttribute(290, "checked", BindConverter.FormatValue(s.Enabled));
        builder.AddAttribute(291, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Enabled = v, s.Enabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(292, " ");
        builder.AddMarkupContent(293, "<span>Enabled</span>");
        builder.CloseElement();
        builder.AddMarkupContent(294, "\n");

        builder.OpenElement(295, "div");
        builder.AddAttribute(296, "class", "form-actions");
        builder.OpenElement(297, "button");
        builder.AddAttribute(298, "class", "btn btn-primary btn-sm");
        // Sends EditingSchedule as it stands; on success the editor closes and the list reloads.
        builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSchedule));
        builder.AddContent(300, "Save schedule");
        builder.CloseElement();
        builder.AddMarkupContent(301, "\n");
        builder.OpenElement(302, "button");
        builder.AddAttribute(303, "class", "btn btn-ghost btn-sm");
        // Cancel only clears EditingSchedule. When a row from the table was being edited, the
        // inputs have already changed that row's object, so the table shows those edits until the
        // next LoadSchedules replaces the list.
        builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditingSchedule = null; }));
        builder.AddContent(305, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one row per schedule. The click lambdas capture the loop variable, which C# makes
    /// fresh on each foreach iteration, so each row's buttons act on their own schedule.
    /// </summary>
    void BuildScheduleTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(307, "div");
        builder.AddAttribute(308, "class", "data-table-wrapper");
        builder.OpenElement(309, "table");
        builder.AddAttribute(310, "class", "data-table compact");
        builder.AddMarkupContent(311, "<thead><tr><th>Name</th><th>When</th><th>Format</th><th>Last run</th><th><span class=\"sr-only\">Actions</span></th></tr></thead>\n");
        builder.OpenElement(312, "tbody");
        foreach (var s in Schedules)
        {
            builder.OpenElement(313, "tr");
            builder.AddAttribute(314, "class", s.Enabled ? "" : "row-disabled");

            builder.OpenElement(315, "td");
            builder.OpenElement(316, "strong");
            builder.AddContent(317, s.Name);
            builder.CloseElement();
            // A bound preset's name is looked up in Presets; when the id isn't in the loaded list
            // the id shows instead, so PresetId 12 reads "Preset: #12".
            if (s.PresetId is int pid)
            {
                builder.OpenElement(318, "div");
                builder.AddAttribute(319, "class", "cell-sub");
                builder.AddContent(320, "Preset: ");
                builder.AddContent(321, Presets.FirstOrDefault(p => p.Id == pid)?.Name ?? $"#{pid}");
                builder.CloseElement();
            }
            if (!s.Enabled)
            {
                builder.AddMarkupContent(322, "<div class=\"cell-sub\">Disabled</div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(323, "\n");

            builder.OpenElement(324, "td");
            builder.AddContent(325, s.Frequency);
            builder.AddContent(326, " ");
            // Hourly schedules show no time; the others append the hour padded to two digits, so
            // Daily with Hour 6 reads "Daily @ 06:00".
            builder.AddContent(327, s.Frequency == "Hourly" ? "" : $"@ {s.Hour:00}:00");
            builder.OpenElement(328, "div");
            builder.AddAttribute(329, "class", "cell-sub");
            builder.AddContent(330, "last ");
            builder.AddContent(331, s.PeriodHours);
            builder.AddContent(332, " h");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(333, "\n");

            builder.OpenElement(334, "td");
            builder.AddContent(335, s.Format);
            builder.CloseElement();
            builder.AddMarkupContent(336, "\n");

            builder.OpenElement(337, "td");
            // LastRunUtc is converted to local time and shown as month-day and hour:minute; a
            // schedule with no recorded run shows N/A.
            builder.AddContent(338, s.LastRunUtc?.ToLocalTime().ToString("MM-dd HH:mm") ?? "N/A");
            builder.OpenElement(339, "div");
            builder.AddAttribute(340, "class", "cell-sub");
            // LastResult comes from the server and is shown under the run time as plain text.
            builder.AddContent(341, s.LastResult);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(342, "\n");

            builder.OpenElement(343, "td");
            builder.AddAttribute(344, "class", "col-actions");
            builder.OpenElement(345, "button");
            builder.AddAttribute(346, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunSchedule(s.Id)));
            builder.AddContent(348, "Run now");
            builder.CloseElement();
            builder.AddMarkupContent(349, "\n");
            builder.OpenElement(350, "button");
            builder.AddAttribute(351, "class", "btn btn-ghost btn-sm");
            // Hands the listed object itself to the editor rather than a copy.
            builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditingSchedule = s; }));
            builder.AddContent(353, "Edit");
            builder.CloseElement();
            builder.AddMarkupContent(354, "\n");
            builder.OpenElement(355, "button");
            builder.AddAttribute(356, "class", "btn btn-ghost btn-sm text-error");
            // Calls the API at once with the row's id, then reloads the list.
            builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSchedule(s.Id)));
            builder.AddAttribute(358, "aria-label", "Delete " + s.Name);
            builder.AddContent(359, "Delete");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads in order: settings, devices, presets, schedules. Each request has its own try, so one
    /// failure leaves that part at its default without stopping the rest. Presets must be loaded
    /// before the query check, which looks the id up in that list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var sResp = await Api.GetReportSettingsAsync();
            // Replaced only when the call succeeds with data; otherwise the empty Settings from
            // the field initializer stays.
            if (sResp.Success && sResp.Data != null) Settings = sResp.Data;
        }
        catch { /* keep defaults */ }
        try
        {
            var conns = await Api.GetReportConnectionsAsync();
            if (conns.Success && conns.Data != null) Connections = conns.Data;
        }
        catch { /* keep empty */ }
        try
        {
            var presets = await Api.GetReportPresetsAsync();
            if (presets.Success && presets.Data != null) Presets = presets.Data;
        }
        catch { /* keep empty */ }
        await LoadSchedules();
        // "From preset" hand-off from Reports → Data export: open a new
        // schedule pre-bound to that preset instead of from scratch.
        if (QueryPreset is int qp && Presets.FirstOrDefault(p => p.Id == qp) is { } hit
            && Shell.HasFeature("ScheduledReports"))
        {
            // Opens the editor on a new schedule named after the preset. A preset whose
            // PeriodHours is 0 or less gives a 24-hour window, and one with 8 keeps 8. An unknown
            // id or a missing feature leaves the card in its list view.
            EditingSchedule = new ReportSchedule
            {
                Name = hit.Name,
                PresetId = hit.Id,
                PeriodHours = hit.PeriodHours > 0 ? hit.PeriodHours : 24
            };
        }
    }

    /// <summary>
    /// Refreshes Schedules after each change so LastRunUtc, LastResult and ids come from the
    /// server; a failed call keeps the previous list.
    /// </summary>
    async Task LoadSchedules()
    {
        try
        {
            var resp = await Api.GetReportSchedulesAsync();
            if (resp.Success && resp.Data != null) Schedules = resp.Data;
        }
        catch { }
    }

    /// <summary>
    /// Clears any earlier schedule message and opens the editor on a new ReportSchedule, whose
    /// starting values come from that type.
    /// </summary>
    void NewSchedule()
    {
        SchedMsg = null;
        EditingSchedule = new ReportSchedule();
    }

    /// <summary>
    /// Returns at once if no schedule is open. The API's Message becomes the alert text either way;
    /// on failure the editor stays open with the input intact so it can be corrected and sent
    /// again. An exception shows its message as an error.
    /// </summary>
    async Task SaveSchedule()
    {
        if (EditingSchedule is null) return;
        try
        {
            var resp = await Api.SaveReportScheduleAsync(EditingSchedule);
            SchedOk = resp.Success; SchedMsg = resp.Message;
            if (resp.Success) { EditingSchedule = null; await LoadSchedules(); }
        }
        catch (Exception ex) { SchedOk = false; SchedMsg = ex.Message; }
    }

    /// <summary>
    /// Clears the old message first, then asks the server to run the schedule now. The list reloads
    /// whatever the result, so the row's last run and result reflect this attempt.
    /// </summary>
    async Task RunSchedule(int id)
    {
        SchedMsg = null;
        try
        {
            var resp = await Api.RunReportScheduleAsync(id);
            SchedOk = resp.Success; SchedMsg = resp.Message;
            await LoadSchedules();
        }
        catch (Exception ex) { SchedOk = false; SchedMsg = ex.Message; }
    }

    /// <summary>
    /// Reloads after the call whether or not it succeeded, so the table matches the server.
    /// </summary>
    async Task DeleteSchedule(int id)
    {
        try
        {
            var resp = await Api.DeleteReportScheduleAsync(id);
            SchedOk = resp.Success; SchedMsg = resp.Message;
            await LoadSchedules();
        }
        catch (Exception ex) { SchedOk = false; SchedMsg = ex.Message; }
    }

    /// <summary>
    /// Reads the chosen file into memory and stores it in Settings as base64 with its MIME type;
    /// the logo reaches the server only when Save branding is pressed.
    /// </summary>
    async Task OnLogoSelected(InputFileChangeEventArgs e)
    {
        SettingsMsg = null;
        try
        {
            var file = e.File;
            // 1024 × 1024 is 1,048,576 bytes: a file of exactly that size passes, and one byte
            // more is rejected with a message before any data is read.
            if (file.Size > 1024 * 1024) { SettingsOk = false; SettingsMsg = "Logo must be 1 MB or smaller."; return; }
            using var ms = new MemoryStream();
            // The same limit is passed as the stream's maximum allowed size; without it the
            // library's smaller default would reject files this check allows.
            await file.OpenReadStream(1024 * 1024).CopyToAsync(ms);
            // Base64 grows the data by a third, so a 900,000-byte image becomes a
            // 1,200,000-character string held in Settings and in the rendered preview.
            Settings.LogoBase64 = Convert.ToBase64String(ms.ToArray());
            // When the browser reports no content type, image/png is stored, matching the
            // preview's fallback.
            Settings.LogoMimeType = string.IsNullOrEmpty(file.ContentType) ? "image/png" : file.ContentType;
        }
        catch (Exception ex) { SettingsOk = false; SettingsMsg = "Could not read logo: " + ex.Message; }
    }

    /// <summary>
    /// Empty string rather than null; the IsNullOrEmpty checks in the branding card treat both as
    /// no logo.
    /// </summary>
    void RemoveLogo() { Settings.LogoBase64 = ""; Settings.LogoMimeType = null; }

    /// <summary>
    /// Sends the whole Settings object, logo included.
    /// </summary>
    async Task SaveSettings()
    {
        // Setting the flag before the await lets the first render show the disabled button and
        // spinner, and clearing the message removes the previous result.
        SavingSettings = true; SettingsMsg = null;
        try
        {
            var resp = await Api.SaveReportSettingsAsync(Settings);
            SettingsOk = resp.Success;
            // A null Message falls back to "Saved." or "Save failed." depending on Success.
            SettingsMsg = resp.Message ?? (resp.Success ? "Saved." : "Save failed.");
            // On success the server's copy replaces the local one, so the form shows what was
            // stored.
            if (resp.Success && resp.Data is not null) Settings = resp.Data;
        }
        catch (Exception ex) { SettingsOk = false; SettingsMsg = "Error: " + ex.Message; }
        finally { SavingSettings = false; }
    }
}
