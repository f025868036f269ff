/*
 * Renders the whole server-script workbench by hand through a RenderTreeBuilder. It draws a
 * searchable script list with a template menu and a global scripting switch, an editor with a
 * toolbar and settings, an optional API reference, an output panel with a live console and test
 * results, a version-history drawer and two dialogs. Every branch reads component state such as
 * _draft, _loading, _isAdmin, _settings and Dirty, so pages change by updating those fields and
 * re-rendering. User actions are wired as EventCallbacks to handlers such as Save, Test,
 * ToggleScripting, SelectAsync and ConfirmDialogAsync, which change that state. The constant
 * sequence numbers ascend in source order and let Blazor diff each call site across renders, so
 * they must stay fixed and unique per call site.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages
{
    /// <summary>
    /// Server Scripts: automation that runs on the server while nobody is watching.
    /// <para>
    /// Timer, tag-change and alarm scripts plus the shared function library live
    /// here. The sandbox enforces write-enable, engineering write limits and an
    /// audit trail.
    /// </para>
    /// </summary>
    public partial class ServerScripts : ComponentBase, IAsyncDisposable
    {
        /// <inheritdoc/>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The title text is passed as a RenderFragment under the "ChildContent" attribute. The
            // lambda writes into its own builder, and its sequence number simply continues the
            // outer count.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, "Scripts | WELVOTIA Engineering");
            }));
            builder.CloseComponent();
            // Whitespace-only markup nodes like this one are real text in the DOM. Between inline
            // elements they produce visible gaps, so removing them can change spacing.
            builder.AddMarkupContent(3, "\n\n\n");

            // NavigationLock intercepts leaving the page. Internal navigations are routed to
            // ConfirmLeave, which receives a LocationChangingContext it can use to cancel the
            // move. ConfirmExternalNavigation follows Dirty, so the browser's own leave prompt for
            // reloads or external links appears only while the draft has unsaved edits.
            builder.OpenComponent<NavigationLock>(4);
            builder.AddComponentParameter(5, "OnBeforeInternalNavigation", EventCallback.Factory.Create<LocationChangingContext>(this, ConfirmLeave));
            builder.AddComponentParameter(6, "ConfirmExternalNavigation", Dirty);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\n\n");

            // This outer wrapper stays open until after the toast. The workbench, list, editor,
            // reference and output panel therefore all sit inside it, while the history drawer and
            // both dialogs are rendered as its siblings.
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "scr-page");

            // Page header
            builder.OpenElement(10, "header");
            // The header is mostly static markup. Only the chevron between the two crumbs is a
            // component, which is why it sits between two separate markup blocks.
            builder.AddAttribute(11, "class", "scr-pagebar");
            builder.OpenElement(12, "nav");
            builder.AddAttribute(13, "class", "crumbs scr-crumbs");
            builder.AddAttribute(14, "aria-label", "Breadcrumb");
            builder.AddMarkupContent(15, "<a href=\"/engineering\">Engineering</a>");
            builder.OpenComponent<Icon>(16);
            builder.AddComponentParameter(17, "Name", "chevron-right");
            builder.AddComponentParameter(18, "Size", 12);
            builder.CloseComponent();
            builder.AddMarkupContent(19, "<span>Automation</span>");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n        ");
            builder.AddMarkupContent(21, "<h1 class=\"scr-pagetitle\">Scripts</h1>\n        ");
            builder.AddMarkupContent(22, "<p class=\"scr-pagedesc\">Server-side automation (timers, tag-change and alarm events) plus the shared function library. Scripts run sandboxed on the server; every write is audited.</p>");
            builder.CloseElement();

            // Kill-switch banner
            var settings = _settings;
            // The banner needs settings to have loaded and scripting to be off. While _settings is
            // still null, neither this banner nor the switch in the list header is drawn, so a
            // page that is still loading never claims scripting is off.
            if (settings != null && !settings.Enabled)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "alert alert-warning scr-kill-alert");
                builder.AddAttribute(25, "role", "alert");
                builder.OpenComponent<Icon>(26);
                builder.AddComponentParameter(27, "Name", "warn");
                builder.AddComponentParameter(28, "Size", 16);
                builder.CloseComponent();
                builder.AddMarkupContent(29, "\n            ");
                builder.AddMarkupContent(30, "<span><strong>Scripting is turned off.</strong> No server script runs: timer, tag-change, alarm and startup scripts are all stopped. Test runs still work (they never write).</span>");
                // Only administrators get the "Turn on…" button. It calls the same ToggleScripting
                // handler as the switch in the list header, so both controls change the setting
                // through one path.
                if (_isAdmin)
                {
                    builder.OpenElement(31, "button");
                    builder.AddAttribute(32, "type", "button");
                    builder.AddAttribute(33, "class", "btn btn-ghost btn-sm");
                    builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleScripting));
                    builder.AddMarkupContent(35, "Turn on…");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(36, "div");
            // The class string joins three layout flags. A false flag leaves an empty slot, so
            // with the reference open, the console expanded and tall the result is "scr-wb
            // ref-open  console-tall", with a double space that class matching ignores.
            builder.AddAttribute(37, "class", "scr-wb " + (_refOpen ? "ref-open" : string.Empty) + " " + (_consoleCollapsed ? "console-collapsed" : string.Empty) + " " + (_consoleTall ? "console-tall" : string.Empty));

            // Script list
            builder.OpenElement(38, "aside");
            builder.AddAttribute(39, "class", "scr-list");
            builder.AddAttribute(40, "aria-label", "Scripts");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "scr-list-head");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "scr-search");
            builder.OpenComponent<Icon>(45);
            builder.AddComponentParameter(46, "Name", "search");
            builder.AddComponentParameter(47, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(48, "\n                    ");
            // The search box feeds the list filtering. Each render calls Filtered for every group,
            // both in the list and in the mobile picker, so a new _search value re-filters both
            // views.
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "type", "search");
            builder.AddAttribute(51, "class", "form-control form-control-sm");
            builder.AddAttribute(52, "placeholder", "Search scripts…");
            builder.AddAttribute(53, "aria-label", "Search scripts");
            builder.AddAttribute(54, "value", BindConverter.FormatValue(_search));
            // The binder runs on oninput, so _search changes on every keystroke rather than on
            // blur. SetUpdatesAttributeName marks "value" as the attribute this binder keeps in
            // step with the element, the same pairing used for two-way binding elsewhere on the
            // page.
            builder.AddAttribute(55, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                ");

            // The New control is a button plus an optional menu. Both live inside the list header,
            // so the menu is positioned relative to that header.
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "scr-new");
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "class", "btn btn-primary btn-sm");
            // Blazor renders a bool attribute such as disabled only when it is true.
            // Non-administrators therefore still see the button, greyed out, with a title
            // explaining why. aria-expanded mirrors _newMenuOpen so assistive technology can tell
            // whether the menu is open.
            builder.AddAttribute(62, "disabled", !_isAdmin);
            builder.AddAttribute(63, "aria-haspopup", "menu");
            builder.AddAttribute(64, "aria-expanded", _newMenuOpen ? "true" : "false");
            builder.AddAttribute(65, "title", _isAdmin ? "New script from a template" : "Only Administrators create scripts");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNewMenu));
            builder.OpenComponent<Icon>(67);
            builder.AddComponentParameter(68, "Name", "plus");
            builder.AddComponentParameter(69, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(70, "New\n                    ");
            builder.CloseElement();

            // The open menu is preceded by a scrim element. A click anywhere on the scrim only
            // sets _newMenuOpen to false, which closes the menu without choosing a template.
            // Keyboard events inside the menu are handled by MenuKey.
            if (_newMenuOpen)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "scr-menu-scrim");
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _newMenuOpen = false));
                builder.CloseElement();
                builder.AddMarkupContent(74, "\n                        ");
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "scr-menu");
                builder.AddAttribute(77, "role", "menu");
                builder.AddAttribute(78, "aria-label", "New script from template");
                builder.AddAttribute(79, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, MenuKey));

                // Each template becomes one menu item. The lambda captures the foreach variable,
                // and C# gives every iteration a fresh variable, so each button passes its own
                // template to NewFromTemplate rather than the last one.
                foreach (var template in Templates)
                {
                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "type", "button");
                    builder.AddAttribute(82, "role", "menuitem");
                    builder.AddAttribute(83, "class", "scr-menu-item");
                    builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NewFromTemplate(template)));
                    builder.OpenComponent<Icon>(85);
                    builder.AddComponentParameter(86, "Name", template.Icon);
                    builder.AddComponentParameter(87, "Size", 15);
                    builder.CloseComponent();
                    builder.AddMarkupContent(88, "\n                                    ");
                    builder.OpenElement(89, "span");
                    builder.OpenElement(90, "strong");
                    // Each item shows a bold title and a small hint taken from the template.
                    // AddContent HTML-encodes both strings, so template text cannot inject markup.
                    builder.AddContent(91, template.Title);
                    builder.CloseElement();
                    builder.OpenElement(92, "small");
                    builder.AddContent(93, template.Hint);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // Global kill switch
            if (_settings != null)
            {
                // The switch block is drawn only once settings exist, matching the null guard on
                // the banner above.
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "scr-kill");
                builder.OpenElement(96, "label");
                builder.AddAttribute(97, "class", "switch");
                builder.AddAttribute(98, "title", _isAdmin ? "Global kill switch for every server script" : "Only Administrators change this");
                builder.OpenElement(99, "input");
                builder.AddAttribute(100, "type", "checkbox");
                builder.AddAttribute(101, "checked", _settings.Enabled);
                // The switch is disabled for non-administrators, and its title explains that.
                // aria-describedby points at the visually hidden hint span below, so screen
                // readers also read what turning it off means.
                builder.AddAttribute(102, "disabled", !_isAdmin);
                builder.AddAttribute(103, "aria-describedby", "scr-kill-hint");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleScripting));
                // The click's default action is prevented, so the browser never flips the checkbox
                // by itself. The box changes only when ToggleScripting updates _settings.Enabled
                // and the next render sets "checked". Without this, the box could show a state the
                // server never accepted.
                builder.AddEventPreventDefaultAttribute(105, "onclick", true);
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n                        <span class=\"slider\"></span>");
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n                    ");
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "scr-kill-text");
                builder.AddContent(110, "Scripting ");
                builder.OpenElement(111, "strong");
                // The status word and its CSS class both come from Enabled. For example, Enabled
                // false renders "Scripting off" with the word styled by class "off".
                builder.AddAttribute(112, "class", _settings.Enabled ? "on" : "off");
                builder.AddContent(113, _settings.Enabled ? "on" : "off");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(114, "\n                    ");
                builder.AddMarkupContent(115, "<span id=\"scr-kill-hint\" class=\"sr-only\">Global switch: when off, no server script runs.</span>");
                builder.CloseElement();
            }

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "scr-list-body");

            // The list body has three mutually exclusive states, checked in order. Loading shows
            // five placeholder rows. A load error, shown only once loading has finished, shows the
            // message and a Retry button. Otherwise the grouped list is drawn.
            if (_loading)
            {
                for (var row = 0; row < 5; row++)
                {
                    builder.AddMarkupContent(118, "<div class=\"skeleton scr-skel\"></div>");
                }
            }
            else if (_loadError != null)
            {
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "scr-list-error");
                builder.AddAttribute(121, "role", "alert");
                builder.OpenElement(122, "p");
                // The error text is added as content, so it is HTML-encoded. The role="alert" on
                // the wrapper lets screen readers announce it when it appears.
                builder.AddContent(123, _loadError);
                builder.CloseElement();
                builder.AddMarkupContent(124, "\n                        ");
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "type", "button");
                builder.AddAttribute(127, "class", "btn btn-ghost btn-sm");
                // Retry calls ReloadAsync. For an async handler, EventCallback awaits the returned
                // task and re-renders afterwards, so the skeleton or the new list appears without
                // extra StateHasChanged calls here.
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                builder.AddContent(129, "Retry");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Groups yields (key, title) pairs. The key goes to Filtered and also builds ids
                // such as "scr-grp-library", which aria-labelledby uses to tie each group to its
                // heading. Keys must therefore be unique and usable as id text.
                foreach (var (groupKey, groupTitle) in Groups)
                {
                    // The list calls Filtered with false while the mobile picker calls it with
                    // true, so the two views can hold different rows for the same group. The count
                    // badge always shows this list's number, including 0.
                    var groupScripts = Filtered(groupKey, false);

                    builder.OpenElement(130, "div");
                    builder.AddAttribute(131, "class", "scr-group");
                    builder.AddAttribute(132, "role", "group");
                    builder.AddAttribute(133, "aria-labelledby", "scr-grp-" + groupKey);
                    builder.OpenElement(134, "div");
                    builder.AddAttribute(135, "class", "scr-group-title");
                    builder.AddAttribute(136, "id", "scr-grp-" + groupKey);
                    builder.AddContent(137, groupTitle);
                    builder.OpenElement(138, "span");
                    builder.AddAttribute(139, "class", "scr-count");
                    builder.AddContent(140, groupScripts.Count);
                    builder.CloseElement();
                    builder.CloseElement();

                    if (groupScripts.Count == 0)
                    {
                        builder.OpenElement(141, "div");
                        builder.AddAttribute(142, "class", "scr-group-empty");
                        // The empty-group text depends on whether a search is active. A blank or
                        // whitespace-only search gives "No library scripts" for the "library" key
                        // and "No server scripts" for any other key. A non-blank search gives "No
                        // match".
                        builder.AddContent(143, string.IsNullOrWhiteSpace(_search)
                            ? (groupKey == "library" ? "No library scripts" : "No server scripts")
                            : "No match");
                        builder.CloseElement();
                    }
                    else
                    {
                        // Every script row is a button inside a list item. The whole row is
                        // clickable and reachable by keyboard.
                        builder.OpenElement(144, "ul");
                        builder.AddAttribute(145, "class", "scr-items");

                        foreach (var script in groupScripts)
                        {
                            // A row is active when its Id equals the draft's Id. For Id 0, which
                            // marks a script not yet saved, only the very same object counts.
                            // Example: draft Id 7 and row Id 7 is active even if they are
                            // different objects, while two different objects both with Id 0 are
                            // not.
                            var isActive = _draft != null && script.Id == _draft.Id && (script.Id != 0 || ReferenceEquals(script, _draft));
                            // Status and state are worked out once per row. They are then reused
                            // for the dot class, the state label, the tooltip and the run counts,
                            // so all four always agree.
                            var status = StatusOf(script);
                            var state = StateOf(script, status);

                            builder.OpenElement(146, "li");
                            builder.OpenElement(147, "button");
                            builder.AddAttribute(148, "type", "button");
                            builder.AddAttribute(149, "class", "scr-item " + (isActive ? "active" : string.Empty));
                            // A null attribute value makes Blazor leave the attribute out. Only
                            // the active row carries aria-current="true", and every other row has
                            // no aria-current at all.
                            builder.AddAttribute(150, "aria-current", isActive ? "true" : null);
                            builder.AddAttribute(151, "title", ItemTitle(script, status, state));
                            // Clicking calls SelectAsync with this row's script. The closure
                            // captures the per-iteration foreach variable, so each row selects its
                            // own script.
                            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(script)));
                            builder.OpenElement(153, "span");
                            builder.AddAttribute(154, "class", "scr-item-top");
                            builder.OpenElement(155, "span");
                            builder.AddAttribute(156, "class", "scr-dot st-" + state);
                            builder.AddAttribute(157, "aria-hidden", "true");
                            builder.CloseElement();
                            builder.AddMarkupContent(158, "\n                                                    ");
                            builder.OpenElement(159, "span");
                            builder.AddAttribute(160, "class", "scr-item-name");
                            // A blank or whitespace-only name is shown as "Untitled script" here,
                            // in the picker and in the toolbar, so unnamed drafts stay clickable
                            // and readable.
                            builder.AddContent(161, string.IsNullOrWhiteSpace(script.Name) ? "Untitled script" : script.Name);
                            builder.CloseElement();
                            // The unsaved-changes dot is tied to the active row only, because
                            // Dirty describes the open draft and not any other listed script.
                            if (isActive && Dirty)
                            {
                                builder.AddMarkupContent(162, "<span class=\"scr-dirty\" title=\"Unsaved changes\" aria-label=\"Unsaved changes\">●</span>");
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(163, "\n                                                ");
                            builder.OpenElement(164, "span");
                            builder.AddAttribute(165, "class", "scr-item-meta");
                            builder.OpenElement(166, "span");
                            builder.AddAttribute(167, "class", "scr-trigger");
                            // For the active row, the trigger label is taken from the draft, so an
                            // unsaved trigger change shows in the list at once. Every other row
                            // shows its stored trigger.
                            builder.AddContent(168, TriggerLabel(isActive ? _draft : script));
                            builder.CloseElement();
                            builder.AddMarkupContent(169, "\n                                                    ");
                            builder.OpenElement(170, "span");
                            builder.AddAttribute(171, "class", "scr-state st-" + state);
                            builder.AddContent(172, StateLabel(state));
                            builder.CloseElement();
                            // Counts appear only when a status exists with at least one run or
                            // error. "N0" uses the current culture's grouping, so Runs 1234 and
                            // Errors 3 render "1,234 runs · 3 err" under an English culture. With
                            // zero errors the error part is an empty string.
                            if (status != null && (status.Runs > 0 || status.Errors > 0))
                            {
                                builder.OpenElement(173, "span");
                                builder.AddAttribute(174, "class", "scr-counts");
                                builder.AddContent(175, status.Runs.ToString("N0"));
                                builder.AddContent(176, " runs");
                                builder.AddContent(177, status.Errors > 0 ? $" · {status.Errors:N0} err" : string.Empty);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                // This note sits inside the non-error branch, so it never appears next to a load
                // error or the skeleton. When _statusOk is false, the list itself is still drawn
                // above it.
                if (!_statusOk)
                {
                    builder.OpenElement(178, "p");
                    builder.AddAttribute(179, "class", "scr-list-note");
                    builder.OpenComponent<Icon>(180);
                    builder.AddComponentParameter(181, "Name", "info");
                    builder.AddComponentParameter(182, "Size", 13);
                    builder.CloseComponent();
                    builder.AddContent(183, " Live status unavailable.");
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n\n        ");

            // Editor
            builder.OpenElement(185, "section");
            builder.AddAttribute(186, "class", "scr-main");
            builder.AddAttribute(187, "aria-label", "Script editor");

            // The mobile picker is built only after a successful load. It mirrors the list as one
            // select element with an optgroup per non-empty group. For administrators it adds a
            // "New script" optgroup of templates, and a change goes to OnMobilePick.
            if (!_loading && _loadError == null)
            {
                builder.OpenElement(188, "div");
                builder.AddAttribute(189, "class", "scr-mobile-pick");
                builder.AddMarkupContent(190, "<label class=\"form-label\" for=\"scr-pick\">Script</label>\n                    ");
                builder.OpenElement(191, "select");
                builder.AddAttribute(192, "id", "scr-pick");
                builder.AddAttribute(193, "class", "form-control form-control-sm");
                builder.AddAttribute(194, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMobilePick));
                // SetKey(_pickKey) keys the select element. When _pickKey changes, Blazor discards
                // the old element and builds a new one, which resets the browser's chosen option
                // to the rendered "selected" flags instead of keeping a stale user choice.
                builder.SetKey(_pickKey);

                // With no draft, a placeholder option is rendered selected and with a value
                // attribute that carries no text. The select therefore starts on "Select a
                // script…" rather than silently showing the first script.
                if (_draft == null)
                {
                    builder.OpenElement(195, "option");
                    builder.AddAttribute(196, "value");
                    builder.AddAttribute(197, "selected");
                    builder.AddMarkupContent(198, "Select a script…");
                    builder.CloseElement();
                }

                foreach (var (groupKey, groupTitle) in Groups)
                {
                    var groupScripts = Filtered(groupKey, true);

                    // Empty groups are skipped entirely here, unlike the list, which still shows
                    // the group with an empty message.
                    if (groupScripts.Count == 0)
                    {
                        continue;
                    }

                    builder.OpenElement(199, "optgroup");
                    builder.AddAttribute(200, "label", groupTitle);

                    foreach (var script in groupScripts)
                    {
                        // This uses the same matching as isActive in the list. An unsaved script
                        // (Id 0) is selected only when it is the draft object itself.
                        var isSelected = _draft != null && script.Id == _draft.Id && (script.Id != 0 || ReferenceEquals(script, _draft));

                        builder.OpenElement(201, "option");
                        // Option values encode the choice for OnMobilePick: "draft" for an unsaved
                        // script, the Id for a saved one (for example "42"), and "new:" plus the
                        // template key for templates. Every unsaved entry gets the same "draft"
                        // value.
                        builder.AddAttribute(202, "value", script.Id == 0 ? "draft" : script.Id.ToString());
                        // A false bool makes Blazor omit "selected", so at most the draft's own
                        // option carries it.
                        builder.AddAttribute(203, "selected", isSelected);
                        builder.AddContent(204, string.IsNullOrWhiteSpace(script.Name) ? "Untitled script" : script.Name);
                        builder.AddContent(205, " (");
                        builder.AddContent(206, TriggerLabel(script));
                        builder.AddContent(207, ")");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                if (_isAdmin)
                {
                    builder.OpenElement(208, "optgroup");
                    builder.AddAttribute(209, "label", "New script");

                    foreach (var template in Templates)
                    {
                        builder.OpenElement(210, "option");
                        // Template options exist only for administrators, so a non-administrator's
                        // picker can never produce a "new:" value.
                        builder.AddAttribute(211, "value", "new:" + template.Key);
                        builder.AddContent(212, "+ ");
                        builder.AddContent(213, template.Title);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // With no draft, the main area shows one of three things, in order: a skeleton while
            // loading; an empty state with template buttons when the load succeeded but there are
            // no scripts at all; or a "Select a script" prompt. After a load error nothing is
            // drawn here, since the list already shows the error.
            if (_draft == null)
            {
                if (_loading)
                {
                    builder.AddMarkupContent(214, "<div class=\"scr-main-skel\"><div class=\"skeleton\" style=\"height:2.2rem;width:40%;\"></div><div class=\"skeleton\" style=\"height:60%;margin-top:1rem;\"></div></div>");
                }
                else if (_loadError == null && _scripts.Count == 0)
                {
                    builder.OpenElement(215, "div");
                    builder.AddAttribute(216, "class", "empty-state scr-empty");
                    builder.OpenElement(217, "div");
                    builder.AddAttribute(218, "class", "scr-empty-icon");
                    builder.OpenComponent<Icon>(219);
                    builder.AddComponentParameter(220, "Name", "code");
                    builder.AddComponentParameter(221, "Size", 34);
                    builder.AddComponentParameter(222, "Stroke", 1.6);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(223, "\n                        ");
                    builder.AddMarkupContent(224, "<h3>No scripts yet</h3>\n                        ");
                    builder.AddMarkupContent(225, "<p>Server scripts automate the plant from the server: run on a timer, react to tag changes and alarms, and share functions through the library. They run in a sandbox and every write is audited.</p>");

                    // Administrators get one button per template, calling NewFromTemplate just
                    // like the menu. Everyone else gets a sentence instead.
                    if (_isAdmin)
                    {
                        builder.OpenElement(226, "div");
                        builder.AddAttribute(227, "class", "scr-empty-actions");

                        foreach (var template in Templates)
                        {
                            builder.OpenElement(228, "button");
                            builder.AddAttribute(229, "type", "button");
                            builder.AddAttribute(230, "class", "btn btn-ghost btn-sm");
                            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NewFromTemplate(template)));
                            builder.OpenComponent<Icon>(232);
                            builder.AddComponentParameter(233, "Name", template.Icon);
                            builder.AddComponentParameter(234, "Size", 14);
                            builder.CloseComponent();
                            builder.AddContent(235, template.Title);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(236, "<p class=\"text-muted\">An Administrator can create scripts.</p>");
                    }

                    builder.CloseElement();
                }
                else if (_loadError == null)
                {
                    builder.OpenElement(237, "div");
                    builder.AddAttribute(238, "class", "empty-state scr-empty");
                    builder.OpenElement(239, "div");
                    builder.AddAttribute(240, "class", "scr-empty-icon");
                    builder.OpenComponent<Icon>(241);
                    builder.AddComponentParameter(242, "Name", "script");
                    builder.AddComponentParameter(243, "Size", 34);
                    builder.AddComponentParameter(244, "Stroke", 1.6);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(245, "\n                        ");
                    builder.AddMarkupContent(246, "<h3>Select a script</h3>\n                        ");
                    builder.OpenElement(247, "p");
                    builder.AddContent(248, "Pick a script on the left to read or edit it");
                    // The sentence grows for administrators. It reads "…edit it, or create a new
                    // one from a template." for them and "…edit it." otherwise.
                    builder.AddContent(249, _isAdmin ? ", or create a new one from a template" : string.Empty);
                    builder.AddContent(250, ".");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // With a draft open, the toolbar compares it with the stored copy that SavedOf
                // finds. When there is no stored copy, the state is "new" and no status is looked
                // up.
                var saved = SavedOf(_draft);
                var savedStatus = saved == null ? null : StatusOf(saved);
                var savedState = saved == null ? "new" : StateOf(saved, savedStatus);
                // Id 0 marks a draft that has never been saved. That flag disables History, Run
                // now and Enable, and changes the Delete wording.
                var isNew = _draft.Id == 0;
                // isLibrary is read from the draft's current Kind. Switching Kind in the settings
                // changes the toolbar and the trigger fields on the next render, before anything
                // is saved.
                var isLibrary = _draft.Kind == "library";

                // Toolbar
                builder.OpenElement(251, "div");
                builder.AddAttribute(252, "class", "scr-toolbar");
                builder.AddAttribute(253, "role", "toolbar");
                builder.AddAttribute(254, "aria-label", "Script actions");
                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "scr-title");
                builder.OpenElement(257, "h2");
                builder.AddAttribute(258, "class", "scr-name");
                // The title attribute carries the raw name, which may be empty. The visible
                // heading falls back to "Untitled script" for a blank name.
                builder.AddAttribute(259, "title", _draft.Name);
                builder.AddContent(260, string.IsNullOrWhiteSpace(_draft.Name) ? "Untitled script" : _draft.Name);
                builder.CloseElement();
                builder.AddMarkupContent(261, "\n                        ");
                builder.OpenElement(262, "span");
                builder.AddAttribute(263, "class", "scr-badge");
                builder.AddContent(264, TriggerLabel(_draft));
                builder.CloseElement();

                // A new script shows a fixed "not saved" chip. A saved one shows its stored state
                // as a chip, with the last error as tooltip, plus an extra chip when the draft has
                // unsaved edits.
                if (isNew)
                {
                    builder.AddMarkupContent(265, "<span class=\"state-chip warn\">New · not saved</span>");
                }
                else
                {
                    builder.OpenElement(266, "span");
                    // The chip's CSS class and label both derive from savedState, so the colour
                    // and the wording always describe the same state.
                    builder.AddAttribute(267, "class", "state-chip " + ChipCss(savedState));
                    // When there is no status or no last error, the tooltip is an empty string,
                    // not the text "null".
                    builder.AddAttribute(268, "title", savedStatus?.LastError ?? string.Empty);
                    builder.AddContent(269, StateLabel(savedState));
                    builder.CloseElement();
                    if (Dirty)
                    {
                        builder.AddMarkupContent(270, "<span class=\"state-chip warn\">Unsaved changes</span>");
                    }
                }

                builder.CloseElement();
                builder.AddMarkupContent(271, "\n                    ");
                builder.OpenElement(272, "div");
                builder.AddAttribute(273, "class", "scr-actions");

                builder.OpenElement(274, "button");
                builder.AddAttribute(275, "type", "button");
                builder.AddAttribute(276, "class", "btn btn-primary btn-sm");
                // Save is enabled only for an administrator, with no save in progress, and with
                // Dirty true, so an unchanged draft cannot be saved again. The tooltip adds the
                // signature note when _esign is set.
                builder.AddAttribute(277, "disabled", !_isAdmin || _saving || !Dirty);
                builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                builder.AddAttribute(279, "title", _isAdmin
                    ? "Save (Ctrl+S)" + (_esign ? ". Electronic signature required." : string.Empty)
                    : "Only Administrators save scripts");
                // While a save runs, the icon is swapped for a spinner and the label stays "Save",
                // so the button keeps its width and its text.
                if (_saving)
                {
                    builder.AddMarkupContent(280, "<span class=\"spinner-sm\"></span>");
                }
                else
                {
                    builder.OpenComponent<Icon>(281);
                    builder.AddComponentParameter(282, "Name", "save");
                    builder.AddComponentParameter(283, "Size", 14);
                    builder.CloseComponent();
                }
                builder.AddMarkupContent(284, "Save\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(285, "\n                        ");

                builder.OpenElement(286, "button");
                builder.AddAttribute(287, "type", "button");
                builder.AddAttribute(288, "class", "btn btn-ghost btn-sm");
                // Test is disabled only while a test is running. Non-administrators can therefore
                // dry-run whatever is in the editor.
                builder.AddAttribute(289, "disabled", _testing);
                builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Test));
                builder.AddAttribute(291, "title", "Dry run of the code in the editor. Writes are logged, never sent.");
                builder.OpenComponent<Icon>(292);
                builder.AddComponentParameter(293, "Name", "play");
                builder.AddComponentParameter(294, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(295, "Test\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(296, "\n                        ");

                builder.OpenElement(297, "button");
                builder.AddAttribute(298, "type", "button");
                builder.AddAttribute(299, "class", "btn btn-ghost btn-sm");
                // Run now needs an administrator, a saved script, a non-library script and no
                // running test. The tooltip checks the first three conditions in that order. When
                // only _testing blocks the button, it shows the normal "Run the saved version
                // once" text.
                builder.AddAttribute(300, "disabled", !_isAdmin || isNew || isLibrary || _testing);
                builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunNow));
                builder.AddAttribute(302, "title", !_isAdmin
                    ? "Only Administrators run scripts"
                    : isNew
                        ? "Save the script first"
                        : isLibrary
                            ? "Library scripts are loaded into other scripts. Use Test."
                            : "Run the saved version once, for real");
                builder.OpenComponent<Icon>(303);
                builder.AddComponentParameter(304, "Name", "zap");
                builder.AddComponentParameter(305, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(306, "Run now\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(307, "\n                        ");

                builder.OpenElement(308, "button");
                builder.AddAttribute(309, "type", "button");
                builder.AddAttribute(310, "class", "btn btn-ghost btn-sm");
                // Enable needs an administrator and a saved script. The tooltip reads
                // saved!.Enabled only after both checks pass, so it relies on SavedOf returning
                // the stored copy for any draft with a non-zero Id. The icon and label use
                // saved?.Enabled == true, which treats a missing copy as disabled.
                builder.AddAttribute(311, "disabled", !_isAdmin || isNew);
                builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEnabled));
                builder.AddAttribute(313, "title", !_isAdmin
                    ? "Only Administrators enable scripts"
                    : isNew
                        ? "Save the script first"
                        : saved!.Enabled
                            ? "Stop running this script"
                            : "Start running this script on its trigger");
                builder.OpenComponent<Icon>(314);
                builder.AddComponentParameter(315, "Name", saved?.Enabled == true ? "stop" : "play");
                builder.AddComponentParameter(316, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(317, saved?.Enabled == true ? "Disable" : "Enable");
                builder.CloseElement();
                builder.AddMarkupContent(318, "\n                        ");

                builder.OpenElement(319, "button");
                builder.AddAttribute(320, "type", "button");
                builder.AddAttribute(321, "class", "btn btn-ghost btn-sm");
                // History is disabled only for new scripts, not for non-administrators, so anyone
                // can browse versions. Loading one into the editor is limited to administrators
                // inside the drawer.
                builder.AddAttribute(322, "disabled", isNew);
                builder.AddAttribute(323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHistory));
                builder.AddAttribute(324, "title", isNew ? "Save the script first" : "Earlier versions");
                builder.OpenComponent<Icon>(325);
                builder.AddComponentParameter(326, "Name", "history");
                builder.AddComponentParameter(327, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(328, "History\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(329, "\n                        ");

                builder.OpenElement(330, "button");
                builder.AddAttribute(331, "type", "button");
                builder.AddAttribute(332, "class", "btn btn-ghost btn-sm btn-icon-sm text-error");
                // Delete is limited to administrators. For an unsaved script, the same button and
                // the same Delete handler are labelled as discarding it instead.
                builder.AddAttribute(333, "disabled", !_isAdmin);
                builder.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
                builder.AddAttribute(335, "title", _isAdmin
                    ? (isNew ? "Discard this new script" : "Delete script")
                    : "Only Administrators delete scripts");
                builder.AddAttribute(336, "aria-label", isNew ? "Discard new script" : "Delete script");
                builder.OpenComponent<Icon>(337);
                builder.AddComponentParameter(338, "Name", "trash");
                builder.AddComponentParameter(339, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(340, "\n                        ");

                builder.OpenElement(341, "button");
                builder.AddAttribute(342, "type", "button");
                // The reference toggle takes its "on" class and aria-expanded from _refOpen.
                // aria-controls names the reference aside, which exists in the DOM only while the
                // panel is open.
                builder.AddAttribute(343, "class", "btn btn-ghost btn-sm btn-icon-sm scr-ref-toggle " + (_refOpen ? "on" : string.Empty));
                builder.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleReference));
                builder.AddAttribute(345, "aria-expanded", _refOpen ? "true" : "false");
                builder.AddAttribute(346, "aria-controls", "scr-ref");
                builder.AddAttribute(347, "title", "API reference");
                builder.AddAttribute(348, "aria-label", "API reference");
                builder.OpenComponent<Icon>(349);
                builder.AddComponentParameter(350, "Name", "code");
                builder.AddComponentParameter(351, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // Non-administrators get a lock hint. Further down, the editor is also read-only
                // for them and the settings fieldset is disabled.
                if (!_isAdmin)
                {
                    builder.OpenElement(352, "div");
                    builder.AddAttribute(353, "class", "scr-hint");
                    builder.OpenComponent<Icon>(354);
                    builder.AddComponentParameter(355, "Name", "lock");
                    builder.AddComponentParameter(356, "Size", 13);
                    builder.CloseComponent();
                    builder.AddContent(357, "View only. Administrators save, enable, run and delete scripts. You can run dry-run tests.");
                    builder.CloseElement();
                }

                // Settings
                builder.OpenElement(358, "div");
                // When collapsed, the settings toggle shows a one-line SettingsSummary of the
                // draft. When expanded, it shows the form instead, so the summary and the form are
                // never rendered together.
                builder.AddAttribute(359, "class", "scr-settings " + (_settingsOpen ? "open" : string.Empty));
                builder.OpenElement(360, "button");
                builder.AddAttribute(361, "type", "button");
                builder.AddAttribute(362, "class", "scr-settings-toggle");
                builder.AddAttribute(363, "aria-expanded", _settingsOpen ? "true" : "false");
                builder.AddAttribute(364, "aria-controls", "scr-settings-body");
                // The toggle lambda only flips _settingsOpen. The class, aria-expanded and the
                // form all follow from that one flag on the next render.
                builder.AddAttribute(365, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _settingsOpen = !_settingsOpen));
                builder.OpenComponent<Icon>(366);
                builder.AddComponentParameter(367, "Name", "chevron-right");
                builder.AddComponentParameter(368, "Size", 14);
                builder.AddComponentParameter(369, "Class", "scr-chev");
                builder.CloseComponent();
                builder.AddMarkupContent(370, "\n                        ");
                builder.AddMarkupContent(371, "<span>Settings</span>");
                if (!_settingsOpen)
                {
                    builder.OpenElement(372, "span");
                    builder.AddAttribute(373, "class", "scr-settings-summary");
                    builder.AddContent(374, SettingsSummary(_draft));
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (_settingsOpen)
                {
                    builder.OpenElement(375, "fieldset");
                    builder.AddAttribute(376, "id", "scr-settings-body");
                    builder.AddAttribute(377, "class", "scr-settings-grid");
                    // A disabled fieldset disables every form control inside it at once. That is
                    // how non-administrators get a read-only form. The chip remove buttons and the
                    // TagPicker are also left out entirely for them.
                    builder.AddAttribute(378, "disabled", !_isAdmin);
                    builder.AddMarkupContent(379, "<legend class=\"sr-only\">Script settings</legend>\n                            ");

                    builder.OpenElement(380, "div");
                    builder.AddAttribute(381, "class", "scr-f scr-f-name");
                    builder.AddMarkupContent(382, "<label class=\"form-label\" for=\"scr-name\">Name</label>\n                                ");
                    builder.OpenElement(383, "input");
                    builder.AddAttribute(384, "id", "scr-name");
                    builder.AddAttribute(385, "class", "form-control form-control-sm");
                    // The maxlength attributes here (100 for the name, 500 for the description)
                    // only stop typing in the browser. Values set in code are not limited by them.
                    builder.AddAttribute(386, "maxlength", "100");
                    builder.AddAttribute(387, "aria-required", "true");
                    builder.AddAttribute(388, "autocomplete", "off");
                    builder.AddAttribute(389, "value", BindConverter.FormatValue(_draft.Name));
                    // The name binds on each keystroke straight into the draft. The heading, list
                    // row and history title pick up the new name on the same render.
                    builder.AddAttribute(390, "oninput", EventCallback.Factory.CreateBinder(this, value => _draft!.Name = value, _draft.Name));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(391, "\n                            ");

                    builder.OpenElement(392, "div");
                    builder.AddAttribute(393, "class", "scr-f");
                    builder.AddMarkupContent(394, "<label class=\"form-label\" for=\"scr-kind\">Kind</label>\n                                ");
                    builder.OpenElement(395, "select");
                    builder.AddAttribute(396, "id", "scr-kind");
                    builder.AddAttribute(397, "class", "form-control form-control-sm");
                    builder.AddAttribute(398, "value", BindConverter.FormatValue(_draft.Kind));
                    // Kind uses an onchange binder that writes "server" or "library" directly into
                    // the draft. The next render re-evaluates isLibrary and shows or hides the
                    // trigger fields.
                    builder.AddAttribute(399, "onchange", EventCallback.Factory.CreateBinder(this, value => _draft!.Kind = value, _draft.Kind));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(400, "option");
                    builder.AddAttribute(401, "value", "server");
                    builder.AddContent(402, "Server script");
                    builder.CloseElement();
                    builder.AddMarkupContent(403, "\n                                    ");
                    builder.OpenElement(404, "option");
                    builder.AddAttribute(405, "value", "library");
                    builder.AddContent(406, "Library");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // The trigger and its extra fields apply only to server scripts. A library
                    // draft keeps whatever trigger value it had, but none of it is shown.
                    if (!isLibrary)
                    {
                        builder.OpenElement(407, "div");
                        builder.AddAttribute(408, "class", "scr-f");
                        builder.AddMarkupContent(409, "<label class=\"form-label\" for=\"scr-trigger\">Trigger</label>\n                                    ");
                        builder.OpenElement(410, "select");
                        builder.AddAttribute(411, "id", "scr-trigger");
                        builder.AddAttribute(412, "class", "form-control form-control-sm");
                        builder.AddAttribute(413, "value", _draft.Trigger);
                        // The trigger is not bound with a binder. The value is set directly and
                        // changes go through OnTriggerChanged, so any extra work on a trigger
                        // switch happens in that handler rather than in a plain assignment.
                        builder.AddAttribute(414, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTriggerChanged));
                        builder.OpenElement(415, "option");
                        builder.AddAttribute(416, "value", "timer");
                        builder.AddContent(417, "Timer");
                        builder.CloseElement();
                        builder.AddMarkupContent(418, "\n                                        ");
                        builder.OpenElement(419, "option");
                        builder.AddAttribute(420, "value", "tagchange");
                        builder.AddContent(421, "Tag change");
                        builder.CloseElement();
                        builder.AddMarkupContent(422, "\n                                        ");
                        builder.OpenElement(423, "option");
                        builder.AddAttribute(424, "value", "alarm");
                        builder.AddContent(425, "Alarm");
                        builder.CloseElement();
                        builder.AddMarkupContent(426, "\n                                        ");
                        builder.OpenElement(427, "option");
                        builder.AddAttribute(428, "value", "startup");
                        builder.AddContent(429, "Startup");
                        builder.CloseElement();
                        builder.AddMarkupContent(430, "\n                                        ");
                        builder.OpenElement(431, "option");
                        builder.AddAttribute(432, "value", "manual");
                        builder.AddContent(433, "Manual only");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        // Each trigger adds at most one field here. Timer adds the interval and
                        // alarm adds a prefix. Tag change gets the watched-tag block after the
                        // description, and startup and manual get nothing extra.
                        if (_draft.Trigger == "timer")
                        {
                            builder.OpenElement(434, "div");
                            builder.AddAttribute(435, "class", "scr-f");
                            builder.AddMarkupContent(436, "<label class=\"form-label\" for=\"scr-interval\">Interval (ms)</label>\n                                        ");
                            builder.OpenElement(437, "input");
                            builder.AddAttribute(438, "id", "scr-interval");
                            builder.AddAttribute(439, "type", "number");
                            builder.AddAttribute(440, "min", "1000");
                            builder.AddAttribute(441, "step", "500");
                            builder.AddAttribute(442, "class", "form-control form-control-sm");
                            builder.AddAttribute(443, "aria-describedby", "scr-interval-hint");
                            builder.AddAttribute(444, "value", BindConverter.FormatValue(_draft.IntervalMs, CultureInfo.InvariantCulture));
                            // The interval is formatted and parsed with the invariant culture. The
                            // number input therefore always exchanges plain digits such as 1500,
                            // never a localized form with group separators.
                            builder.AddAttribute(445, "onchange", EventCallback.Factory.CreateBinder(this, value => _draft!.IntervalMs = value, _draft.IntervalMs, CultureInfo.InvariantCulture));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.AddMarkupContent(446, "\n                                        ");
                            builder.OpenElement(447, "div");
                            builder.AddAttribute(448, "id", "scr-interval-hint");
                            // The 1000 ms minimum is only flagged here. The min attribute is a
                            // browser hint, and a lower value turns the hint red with "Minimum
                            // 1000 ms". A valid value reads "Every ", then FormatInterval's text,
                            // then "(fixed delay)".
                            builder.AddAttribute(449, "class", "form-hint " + (_draft.IntervalMs < 1000 ? "scr-bad" : string.Empty));
                            builder.AddContent(450, _draft.IntervalMs < 1000
                                ? "Minimum 1000 ms"
                                : "Every " + FormatInterval(_draft.IntervalMs) + " (fixed delay)");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else if (_draft.Trigger == "alarm")
                        {
                            builder.OpenElement(451, "div");
                            builder.AddAttribute(452, "class", "scr-f");
                            builder.AddMarkupContent(453, "<label class=\"form-label\" for=\"scr-prefix\">Alarm tag prefix</label>\n                                        ");
                            builder.OpenElement(454, "input");
                            builder.AddAttribute(455, "id", "scr-prefix");
                            builder.AddAttribute(456, "class", "form-control form-control-sm");
                            builder.AddAttribute(457, "placeholder", "e.g. TK1 (empty = all alarms)");
                            builder.AddAttribute(458, "aria-describedby", "scr-prefix-hint");
                            builder.AddAttribute(459, "autocomplete", "off");
                            // The alarm prefix is stored in the draft's Tags field. The
                            // placeholder and hint say an empty value covers all alarms and a
                            // value restricts runs to alarm tags starting with it.
                            builder.AddAttribute(460, "value", BindConverter.FormatValue(_draft.Tags));
                            builder.AddAttribute(461, "oninput", EventCallback.Factory.CreateBinder(this, value => _draft!.Tags = value, _draft.Tags));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.AddMarkupContent(462, "\n                                        ");
                            builder.AddMarkupContent(463, "<div id=\"scr-prefix-hint\" class=\"form-hint\">Runs only for alarms whose tag starts with this.</div>");
                            builder.CloseElement();
                        }
                    }

                    builder.OpenElement(464, "div");
                    builder.AddAttribute(465, "class", "scr-f scr-f-wide");
                    builder.AddMarkupContent(466, "<label class=\"form-label\" for=\"scr-desc\">Description</label>\n                                ");
                    builder.OpenElement(467, "input");
                    builder.AddAttribute(468, "id", "scr-desc");
                    builder.AddAttribute(469, "class", "form-control form-control-sm");
                    builder.AddAttribute(470, "maxlength", "500");
                    builder.AddAttribute(471, "placeholder", "What does this script do, and why?");
                    builder.AddAttribute(472, "value", BindConverter.FormatValue(_draft.Description));
                    builder.AddAttribute(473, "oninput", EventCallback.Factory.CreateBinder(this, value => _draft!.Description = value, _draft.Description));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Watched tags
                    if (!isLibrary && _draft.Trigger == "tagchange")
                    {
                        // The watched list is computed once per render through WatchedTags, and
                        // both the empty text and the chips use that same list.
                        var watched = WatchedTags(_draft);

                        builder.OpenElement(474, "div");
                        builder.AddAttribute(475, "class", "scr-f scr-f-wide");
                        builder.AddMarkupContent(476, "<span class=\"form-label\" id=\"scr-watch-label\">Watched tags</span>\n                                    ");
                        builder.OpenElement(477, "div");
                        builder.AddAttribute(478, "class", "scr-watch");
                        builder.AddAttribute(479, "role", "group");
                        builder.AddAttribute(480, "aria-labelledby", "scr-watch-label");

                        // The empty message and the loop both run. With zero tags the loop adds
                        // nothing, so only the message appears.
                        if (watched.Count == 0)
                        {
                            builder.AddMarkupContent(481, "<span class=\"scr-watch-empty\">No tags yet. The script runs when one of these changes.</span>");
                        }

                        foreach (var tag in watched)
                        {
                            builder.OpenElement(482, "span");
                            builder.AddAttribute(483, "class", "tag-chip scr-chip");
                            builder.OpenElement(484, "span");
                            builder.AddAttribute(485, "class", "font-mono");
                            builder.AddContent(486, tag);
                            builder.CloseElement();
                            if (_isAdmin)
                            {
                                builder.OpenElement(487, "button");
                                builder.AddAttribute(488, "type", "button");
                                builder.AddAttribute(489, "class", "scr-chip-x");
                                // Each remove button passes its own tag string to RemoveWatched,
                                // and its aria-label names that tag so screen-reader users know
                                // which chip it removes.
                                builder.AddAttribute(490, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveWatched(tag)));
                                builder.AddAttribute(491, "aria-label", "Stop watching " + tag);
                                builder.AddContent(492, "×");
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }

                        if (_isAdmin)
                        {
                            builder.OpenComponent<TagPicker>(493);
                            // The picker's Value comes from _pickerValue, not from the watched
                            // list, so its text is controlled separately from the chips. A chosen
                            // tag goes to AddWatched, and AllowFreeText false limits input to tags
                            // the picker offers.
                            builder.AddComponentParameter(494, "Value", _pickerValue);
                            builder.AddComponentParameter(495, "ValueChanged", EventCallback.Factory.Create<string>(this, AddWatched));
                            builder.AddComponentParameter(496, "Placeholder", "Add a tag…");
                            builder.AddComponentParameter(497, "AriaLabel", "Add a watched tag");
                            builder.AddComponentParameter(498, "AllowFreeText", false);
                            builder.AddComponentParameter(499, "CssClass", "scr-watch-picker");
                            builder.AddComponentParameter(500, "InputClass", "form-control-sm");
                            builder.CloseComponent();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();

                // Save errors sit above the editor until dismissed. The dismiss lambda only clears
                // _saveError and changes nothing in the draft.
                if (_saveError != null)
                {
                    builder.OpenElement(501, "div");
                    builder.AddAttribute(502, "class", "alert alert-error scr-inline-error");
                    builder.AddAttribute(503, "role", "alert");
                    builder.OpenComponent<Icon>(504);
                    builder.AddComponentParameter(505, "Name", "warn");
                    builder.AddComponentParameter(506, "Size", 15);
                    builder.CloseComponent();
                    builder.AddMarkupContent(507, "\n                        ");
                    builder.OpenElement(508, "span");
                    builder.AddContent(509, _saveError);
                    builder.CloseElement();
                    builder.AddMarkupContent(510, "\n                        ");
                    builder.OpenElement(511, "button");
                    builder.AddAttribute(512, "type", "button");
                    builder.AddAttribute(513, "class", "scr-x");
                    builder.AddAttribute(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _saveError = null));
                    builder.AddAttribute(515, "aria-label", "Dismiss");
                    builder.OpenComponent<Icon>(516);
                    builder.AddComponentParameter(517, "Name", "x");
                    builder.AddComponentParameter(518, "Size", 13);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(519, "div");
                builder.AddAttribute(520, "class", "scr-editor");
                builder.OpenComponent<CodeEditor>(521);
                builder.AddComponentParameter(522, "Mode", "server");
                builder.AddComponentParameter(523, "Fill", true);
                // The editor is read-only for non-administrators. OnSave makes Ctrl+S inside the
                // editor call the same Save as the toolbar button, and _diags supplies the
                // diagnostics it displays.
                builder.AddComponentParameter(524, "ReadOnly", !_isAdmin);
                builder.AddComponentParameter(525, "Diagnostics", _diags);
                builder.AddComponentParameter(526, "OnSave", EventCallback.Factory.Create(this, Save));
                builder.AddComponentParameter(527, "DocumentKey", _docKey);
                builder.AddComponentParameter(528, "AriaLabel", "Code of " + (string.IsNullOrWhiteSpace(_draft.Name) ? "the script" : _draft.Name));
                builder.AddComponentParameter(529, "Placeholder", "// Write the script (Ctrl+Space for suggestions)");
                builder.AddComponentParameter(530, "Value", _draft.Code);
                // Every edit is written straight into _draft.Code, so the draft always holds the
                // editor's current text.
                builder.AddComponentParameter(531, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _draft!.Code = value));
                // The reference capture stores the live CodeEditor in _editor whenever this
                // subtree renders. Code outside the render tree can then reach the editor that is
                // currently shown.
                builder.AddComponentReferenceCapture(532, value => _editor = (CodeEditor)value);
                builder.CloseComponent();
                builder.CloseElement();

                // Sample event for Test
                if (NeedsEvent(_draft))
                {
                    builder.OpenElement(533, "div");
                    builder.AddAttribute(534, "class", "scr-event " + (_eventOpen ? "open" : string.Empty));
                    builder.OpenElement(535, "button");
                    builder.AddAttribute(536, "type", "button");
                    builder.AddAttribute(537, "class", "scr-settings-toggle");
                    builder.AddAttribute(538, "aria-expanded", _eventOpen ? "true" : "false");
                    builder.AddAttribute(539, "aria-controls", "scr-event-body");
                    builder.AddAttribute(540, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _eventOpen = !_eventOpen));
                    builder.OpenComponent<Icon>(541);
                    builder.AddComponentParameter(542, "Name", "chevron-right");
                    builder.AddComponentParameter(543, "Size", 14);
                    builder.AddComponentParameter(544, "Class", "scr-chev");
                    builder.CloseComponent();
                    builder.AddMarkupContent(545, "\n                            ");
                    builder.AddMarkupContent(546, "<span>Sample <code>event</code> for Test</span>");
                    if (_eventError != null)
                    {
                        builder.AddMarkupContent(547, "<span class=\"scr-bad\">· invalid JSON</span>");
                    }
                    builder.CloseElement();

                    if (_eventOpen)
                    {
                        builder.OpenElement(548, "div");
                        builder.AddAttribute(549, "id", "scr-event-body");
                        builder.AddAttribute(550, "class", "scr-event-body");
                        builder.AddMarkupContent(551, "<label class=\"sr-only\" for=\"scr-event-json\">Sample event JSON</label>\n                                ");
                        builder.OpenElement(552, "textarea");
                        builder.AddAttribute(553, "id", "scr-event-json");
                        builder.AddAttribute(554, "class", "form-control font-mono scr-event-json");
                        builder.AddAttribute(555, "rows", "5");
                        builder.AddAttribute(556, "spellcheck", "false");
                        builder.AddAttribute(557, "aria-describedby", "scr-event-hint");
                        // aria-invalid and the red hint both follow _eventError. The hint shows
                        // the error text itself when there is one, otherwise the default
                        // explanation.
                        builder.AddAttribute(558, "aria-invalid", _eventError != null ? "true" : "false");
                        builder.AddAttribute(559, "value", BindConverter.FormatValue(_eventJson));
                        // The JSON binds on every keystroke into _eventJson. "Reset sample" goes
                        // through ResetEvent rather than clearing the text here.
                        builder.AddAttribute(560, "oninput", EventCallback.Factory.CreateBinder(this, value => _eventJson = value, _eventJson));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(561, "\n                                ");
                        builder.OpenElement(562, "div");
                        builder.AddAttribute(563, "class", "scr-event-foot");
                        builder.OpenElement(564, "span");
                        builder.AddAttribute(565, "id", "scr-event-hint");
                        builder.AddAttribute(566, "class", "form-hint " + (_eventError != null ? "scr-bad" : string.Empty));
                        builder.AddContent(567, _eventError ?? "Passed to the script as event when you press Test.");
                        builder.CloseElement();
                        builder.AddMarkupContent(568, "\n                                    ");
                        builder.OpenElement(569, "button");
                        builder.AddAttribute(570, "type", "button");
                        builder.AddAttribute(571, "class", "btn btn-ghost btn-sm");
                        builder.AddAttribute(572, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetEvent));
                        builder.AddContent(573, "Reset sample");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();

            // API reference
            if (_refOpen)
            {
                // The reference panel exists in the DOM only while _refOpen is set. Keyboard
                // events inside it go to RefKey, and its close button uses the same
                // ToggleReference as the toolbar toggle.
                builder.OpenElement(574, "aside");
                builder.AddAttribute(575, "class", "scr-ref");
                builder.AddAttribute(576, "id", "scr-ref");
                builder.AddAttribute(577, "aria-label", "API reference");
                builder.AddAttribute(578, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, RefKey));
                builder.OpenElement(579, "div");
                builder.AddAttribute(580, "class", "scr-ref-head");
                builder.AddMarkupContent(581, "<h3>API reference</h3>\n                    ");
                builder.OpenElement(582, "button");
                builder.AddAttribute(583, "type", "button");
                builder.AddAttribute(584, "class", "scr-x");
                builder.AddAttribute(585, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleReference));
                builder.AddAttribute(586, "aria-label", "Close API reference");
                builder.OpenComponent<Icon>(587);
                builder.AddComponentParameter(588, "Name", "x");
                builder.AddComponentParameter(589, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(590, "\n                ");

                builder.OpenElement(591, "div");
                builder.AddAttribute(592, "class", "scr-ref-search");
                builder.OpenComponent<Icon>(593);
                builder.AddComponentParameter(594, "Name", "search");
                builder.AddComponentParameter(595, "Size", 13);
                builder.CloseComponent();
                builder.AddMarkupContent(596, "\n                    ");
                builder.OpenElement(597, "input");
                builder.AddAttribute(598, "type", "search");
                builder.AddAttribute(599, "class", "form-control form-control-sm");
                builder.AddAttribute(600, "placeholder", "Search the API…");
                builder.AddAttribute(601, "aria-label", "Search the API");
                builder.AddAttribute(602, "value", BindConverter.FormatValue(_refSearch));
                // The reference search binds on each keystroke to _refSearch. RefGroups and the
                // snippet filter below are both evaluated on every render, so the list redraws as
                // the user types.
                builder.AddAttribute(603, "oninput", EventCallback.Factory.CreateBinder(this, value => _refSearch = value, _refSearch));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(604, "\n                ");

                builder.OpenElement(605, "div");
                builder.AddAttribute(606, "class", "scr-ref-body");

                // Each group exposes Key as its heading and enumerates its symbols. The signature
                // and info are added as encoded text, so reference content cannot inject markup.
                foreach (var group in RefGroups())
                {
                    builder.OpenElement(607, "h4");
                    builder.AddAttribute(608, "class", "scr-ref-group");
                    builder.AddContent(609, group.Key);
                    builder.CloseElement();
                    builder.AddMarkupContent(610, "\n                        ");
                    builder.OpenElement(611, "ul");
                    builder.AddAttribute(612, "class", "scr-ref-list");

                    foreach (var symbol in group)
                    {
                        builder.OpenElement(613, "li");
                        builder.AddAttribute(614, "class", "scr-ref-item");
                        builder.OpenElement(615, "code");
                        builder.AddAttribute(616, "class", "scr-ref-sig");
                        builder.AddContent(617, symbol.Signature);
                        builder.CloseElement();
                        builder.AddMarkupContent(618, "\n                                    ");
                        builder.OpenElement(619, "p");
                        builder.AddContent(620, symbol.Info);
                        builder.CloseElement();
                        // Only symbols with a non-empty Example get an Insert button, and the
                        // lambda captures this iteration's symbol.
                        if (!string.IsNullOrEmpty(symbol.Example))
                        {
                            builder.OpenElement(621, "button");
                            builder.AddAttribute(622, "type", "button");
                            builder.AddAttribute(623, "class", "scr-ref-insert");
                            // Insert is disabled for non-administrators and when no draft is open.
                            // The editor is rendered only with a draft, so there would be nothing
                            // to insert into.
                            builder.AddAttribute(624, "disabled", !_isAdmin || _draft == null);
                            builder.AddAttribute(625, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Insert(symbol.Example)));
                            builder.AddAttribute(626, "aria-label", "Insert " + symbol.Label);
                            builder.AddAttribute(627, "title", "Insert at the cursor");
                            builder.AddContent(628, "Insert");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                // Snippets are tuples of title, description and code. A snippet is kept when
                // MatchesRef accepts all three joined with spaces, so a search term can match any
                // part, such as a word from the code body. With no match, the Snippets heading is
                // skipped too.
                var snippets = Snippets
                    .Where(s => MatchesRef(s.Item1 + " " + s.Item2 + " " + s.Item3))
                    .ToList();

                if (snippets.Count > 0)
                {
                    builder.AddMarkupContent(629, "<h4 class=\"scr-ref-group\">Snippets</h4>\n                        ");
                    builder.OpenElement(630, "ul");
                    builder.AddAttribute(631, "class", "scr-ref-list");

                    foreach (var snippet in snippets)
                    {
                        builder.OpenElement(632, "li");
                        builder.AddAttribute(633, "class", "scr-ref-item");
                        builder.OpenElement(634, "strong");
                        builder.AddAttribute(635, "class", "scr-ref-title");
                        builder.AddContent(636, snippet.Item1);
                        builder.CloseElement();
                        builder.AddMarkupContent(637, "\n                                    ");
                        builder.OpenElement(638, "p");
                        builder.AddContent(639, snippet.Item2);
                        builder.CloseElement();
                        builder.AddMarkupContent(640, "\n                                    ");
                        builder.OpenElement(641, "button");
                        builder.AddAttribute(642, "type", "button");
                        builder.AddAttribute(643, "class", "scr-ref-insert");
                        builder.AddAttribute(644, "disabled", !_isAdmin || _draft == null);
                        // The snippet's third item, its code, is what gets inserted. The title and
                        // description are only displayed.
                        builder.AddAttribute(645, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Insert(snippet.Item3)));
                        builder.AddAttribute(646, "aria-label", "Insert snippet: " + snippet.Item1);
                        builder.AddAttribute(647, "title", "Insert at the cursor");
                        builder.AddContent(648, "Insert");
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.OpenElement(649, "div");
                builder.AddAttribute(650, "class", "scr-safety");
                builder.AddAttribute(651, "role", "note");
                builder.OpenElement(652, "div");
                builder.AddAttribute(653, "class", "scr-safety-title");
                builder.OpenComponent<Icon>(654);
                builder.AddComponentParameter(655, "Name", "license");
                builder.AddComponentParameter(656, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(657, "Safety");
                builder.CloseElement();
                builder.AddMarkupContent(658, "\n                        ");
                // Angle brackets in this fixed note are written as entities because it is raw
                // markup. Unlike AddContent, AddMarkupContent does no encoding.
                builder.AddMarkupContent(659, "<ul><li>Every write is audited as <code>script:&lt;name&gt;</code>.</li>\n                            <li>Write-enable and the tag's engineering write limits are enforced.</li>\n                            <li>At most 50 writes per run; a failing script backs off.</li>\n                            <li><strong>Test</strong> is a dry run: writes are logged, never sent.</li>\n                            <li>Sandbox: strict mode, no <code>eval</code>, time and memory limits.</li></ul>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Output panel
            builder.OpenElement(660, "section");
            // The output panel is always rendered, even when collapsed, so the tab bar and the
            // show/hide button stay reachable.
            builder.AddAttribute(661, "class", "scr-console");
            builder.AddAttribute(662, "aria-label", "Output");
            builder.OpenElement(663, "div");
            builder.AddAttribute(664, "class", "scr-console-bar");
            builder.OpenElement(665, "div");
            builder.AddAttribute(666, "class", "scr-tabs");
            builder.AddAttribute(667, "role", "tablist");
            builder.AddAttribute(668, "aria-label", "Output");

            builder.OpenElement(669, "button");
            builder.AddAttribute(670, "type", "button");
            builder.AddAttribute(671, "role", "tab");
            builder.AddAttribute(672, "id", "scr-tab-console");
            builder.AddAttribute(673, "aria-controls", "scr-panel-console");
            // Tabs switch through ShowTab with "console" or "test". aria-selected and the active
            // class derive from _bottomTab, and the content below treats any value other than
            // "console" as the test panel.
            builder.AddAttribute(674, "aria-selected", _bottomTab == "console" ? "true" : "false");
            builder.AddAttribute(675, "class", "scr-tab " + (_bottomTab == "console" ? "active" : string.Empty));
            builder.AddAttribute(676, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowTab("console")));
            builder.OpenComponent<Icon>(677);
            builder.AddComponentParameter(678, "Name", "list");
            builder.AddComponentParameter(679, "Size", 13);
            builder.CloseComponent();
            builder.AddMarkupContent(680, "<span>Console</span>");
            // The "paused" note stays on the tab label even when the test tab is shown, so a
            // paused tail is never hidden.
            if (_paused)
            {
                builder.AddMarkupContent(681, "<span class=\"scr-tab-note\">paused</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(682, "\n                    ");

            builder.OpenElement(683, "button");
            builder.AddAttribute(684, "type", "button");
            builder.AddAttribute(685, "role", "tab");
            builder.AddAttribute(686, "id", "scr-tab-test");
            builder.AddAttribute(687, "aria-controls", "scr-panel-test");
            builder.AddAttribute(688, "aria-selected", _bottomTab == "test" ? "true" : "false");
            builder.AddAttribute(689, "class", "scr-tab " + (_bottomTab == "test" ? "active" : string.Empty));
            builder.AddAttribute(690, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowTab("test")));
            builder.OpenComponent<Icon>(691);
            builder.AddComponentParameter(692, "Name", "play");
            builder.AddComponentParameter(693, "Size", 13);
            builder.CloseComponent();
            builder.AddMarkupContent(694, "Test output\n");
            // The test tab marker follows a fixed priority. It shows a spinner while testing, then
            // ✓ or ✗ from _testResult.Ok, then ✗ for a _testError with no result, and nothing when
            // none of these apply.
            if (_testing)
            {
                builder.AddMarkupContent(695, "<span class=\"spinner-sm\" aria-hidden=\"true\"></span>");
            }
            else if (_testResult != null)
            {
                builder.OpenElement(696, "span");
                builder.AddAttribute(697, "class", "scr-tab-note " + (_testResult.Ok ? "ok" : "bad"));
                builder.AddContent(698, _testResult.Ok ? "✓" : "✗");
                builder.CloseElement();
            }
            else if (_testError != null)
            {
                builder.AddMarkupContent(699, "<span class=\"scr-tab-note bad\">✗</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            // The console filters and tools appear only on the console tab while the panel is
            // expanded.
            if (_bottomTab == "console" && !_consoleCollapsed)
            {
                builder.OpenElement(700, "div");
                builder.AddAttribute(701, "class", "scr-console-tools");
                builder.AddMarkupContent(702, "<label class=\"sr-only\" for=\"scr-scope\">Scripts shown</label>\n                        ");
                builder.OpenElement(703, "select");
                builder.AddAttribute(704, "id", "scr-scope");
                builder.AddAttribute(705, "class", "form-control form-control-sm");
                builder.AddAttribute(706, "value", BindConverter.FormatValue(_consoleScope));
                // Scope and level are plain strings. The stored value is the chosen option's
                // value, such as "all", "this", "warn" or "error".
                builder.AddAttribute(707, "onchange", EventCallback.Factory.CreateBinder(this, value => _consoleScope = value, _consoleScope));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(708, "option");
                builder.AddAttribute(709, "value", "all");
                builder.AddContent(710, "All scripts");
                builder.CloseElement();
                builder.AddMarkupContent(711, "\n                            ");
                builder.OpenElement(712, "option");
                builder.AddAttribute(713, "value", "this");
                // "This script" is disabled when no draft is open or the draft is unsaved, because
                // an unsaved draft only has the placeholder Id 0.
                builder.AddAttribute(714, "disabled", _draft == null || _draft.Id == 0);
                builder.AddContent(715, "This script");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(716, "\n                        ");

                builder.AddMarkupContent(717, "<label class=\"sr-only\" for=\"scr-level\">Levels shown</label>\n                        ");
                builder.OpenElement(718, "select");
                builder.AddAttribute(719, "id", "scr-level");
                builder.AddAttribute(720, "class", "form-control form-control-sm");
                builder.AddAttribute(721, "value", BindConverter.FormatValue(_levelFilter));
                builder.AddAttribute(722, "onchange", EventCallback.Factory.CreateBinder(this, value => _levelFilter = value, _levelFilter));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(723, "option");
                builder.AddAttribute(724, "value", "all");
                builder.AddContent(725, "All levels");
                builder.CloseElement();
                builder.AddMarkupContent(726, "\n                            ");
                builder.OpenElement(727, "option");
                builder.AddAttribute(728, "value", "warn");
                builder.AddContent(729, "Warnings & errors");
                builder.CloseElement();
                builder.AddMarkupContent(730, "\n                            ");
                builder.OpenElement(731, "option");
                builder.AddAttribute(732, "value", "error");
                builder.AddContent(733, "Errors only");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(734, "\n                        ");

                builder.OpenElement(735, "button");
                builder.AddAttribute(736, "type", "button");
                builder.AddAttribute(737, "class", "scr-tool");
                // Pause flips the live tail. The icon and label swap between stop/Pause and
                // play/Resume, and aria-pressed reports the current state.
                builder.AddAttribute(738, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));
                builder.AddAttribute(739, "aria-pressed", _paused ? "true" : "false");
                builder.AddAttribute(740, "title", _paused ? "Resume the live tail" : "Pause the live tail");
                builder.OpenComponent<Icon>(741);
                builder.AddComponentParameter(742, "Name", _paused ? "play" : "stop");
                builder.AddComponentParameter(743, "Size", 13);
                builder.CloseComponent();
                builder.AddContent(744, _paused ? "Resume" : "Pause");
                builder.CloseElement();
                builder.AddMarkupContent(745, "\n                        ");

                builder.OpenElement(746, "button");
                builder.AddAttribute(747, "type", "button");
                builder.AddAttribute(748, "class", "scr-tool");
                // Clear goes through ClearConsole. Its tooltip says only this view is cleared and
                // the server keeps its log.
                builder.AddAttribute(749, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearConsole));
                builder.AddAttribute(750, "title", "Clear this view (the server keeps its log)");
                builder.OpenComponent<Icon>(751);
                builder.AddComponentParameter(752, "Name", "trash");
                builder.AddComponentParameter(753, "Size", 13);
                builder.CloseComponent();
                builder.AddMarkupContent(754, "Clear\n                        ");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(755, "<span class=\"scr-spacer\"></span>");

            // The tall/short toggle is offered only while the panel is expanded. _consoleTall also
            // feeds the "console-tall" workbench class.
            if (!_consoleCollapsed)
            {
                builder.OpenElement(756, "button");
                builder.AddAttribute(757, "type", "button");
                builder.AddAttribute(758, "class", "scr-tool icon");
                builder.AddAttribute(759, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _consoleTall = !_consoleTall));
                builder.AddAttribute(760, "aria-pressed", _consoleTall ? "true" : "false");
                builder.AddAttribute(761, "title", _consoleTall ? "Shorter output panel" : "Taller output panel");
                builder.AddAttribute(762, "aria-label", _consoleTall ? "Shorter output panel" : "Taller output panel");
                builder.OpenComponent<Icon>(763);
                builder.AddComponentParameter(764, "Name", "fullscreen");
                builder.AddComponentParameter(765, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(766, "button");
            builder.AddAttribute(767, "type", "button");
            builder.AddAttribute(768, "class", "scr-tool icon");
            // This button flips _consoleCollapsed, which also sets the "console-collapsed"
            // workbench class, so the layout and the panel content change together. Its icon name
            // and extra class switch with the same flag.
            builder.AddAttribute(769, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _consoleCollapsed = !_consoleCollapsed));
            builder.AddAttribute(770, "aria-expanded", _consoleCollapsed ? "false" : "true");
            builder.AddAttribute(771, "title", _consoleCollapsed ? "Show output" : "Hide output");
            builder.AddAttribute(772, "aria-label", _consoleCollapsed ? "Show output" : "Hide output");
            builder.OpenComponent<Icon>(773);
            builder.AddComponentParameter(774, "Name", _consoleCollapsed ? "chevron-left" : "chevron-down");
            builder.AddComponentParameter(775, "Size", 14);
            builder.AddComponentParameter(776, "Class", _consoleCollapsed ? "scr-rot-up" : string.Empty);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            if (!_consoleCollapsed)
            {
                if (_bottomTab == "console")
                {
                    // VisibleLines is computed once per render. The same result drives both the
                    // empty check and the rows.
                    var visible = VisibleLines();

                    builder.OpenElement(777, "div");
                    builder.AddAttribute(778, "class", "scr-log");
                    builder.AddAttribute(779, "id", "scr-panel-console");
                    builder.AddAttribute(780, "role", "log");
                    builder.AddAttribute(781, "aria-labelledby", "scr-tab-console");
                    // aria-live "off" stops screen readers announcing each streamed line. tabindex
                    // 0 lets the log take keyboard focus, and the element reference is stored in
                    // _logEl.
                    builder.AddAttribute(782, "aria-live", "off");
                    builder.AddAttribute(783, "tabindex", "0");
                    builder.AddElementReferenceCapture(784, value => _logEl = value);

                    // "Unavailable" shows only when _consoleOk is false and nothing has been
                    // collected, so lines already held stay visible after a failure. With lines
                    // present but all filtered out, the message becomes "No lines match the
                    // filter."
                    if (!_consoleOk && _lines.Count == 0)
                    {
                        builder.AddMarkupContent(785, "<div class=\"scr-log-empty\">Console unavailable. The server did not answer.</div>");
                    }
                    else if (visible.Count == 0)
                    {
                        builder.OpenElement(786, "div");
                        builder.AddAttribute(787, "class", "scr-log-empty");
                        builder.AddContent(788, _lines.Count == 0
                            ? "No output yet. log.info / warn / error and console.log lines appear here as scripts run."
                            : "No lines match the filter.");
                        builder.CloseElement();
                    }

                    foreach (var line in visible)
                    {
                        // LevelOf normalizes the raw level once. The same result sets the row's
                        // "lvl-" class and the displayed label.
                        var level = LevelOf(line.Level);

                        builder.OpenElement(789, "div");
                        builder.AddAttribute(790, "class", "scr-log-line lvl-" + level);
                        // Keying each row by Seq lets Blazor match rows across renders as lines
                        // arrive or drop, instead of rewriting rows by position. Blazor rejects
                        // duplicate sibling keys, so Seq values must be unique among the visible
                        // lines.
                        builder.SetKey(line.Seq);
                        builder.OpenElement(791, "span");
                        builder.AddAttribute(792, "class", "t");
                        // The value passed through LocalTime is shown to milliseconds, for example
                        // 14:03:07.250.
                        builder.AddContent(793, LocalTime(line.Ts).ToString("HH:mm:ss.fff"));
                        builder.CloseElement();
                        builder.AddMarkupContent(794, "\n                                ");
                        builder.OpenElement(795, "span");
                        builder.AddAttribute(796, "class", "lvl");
                        builder.AddContent(797, LevelLabel(level));
                        builder.CloseElement();
                        builder.AddMarkupContent(798, "\n                                ");
                        builder.OpenElement(799, "button");
                        builder.AddAttribute(800, "type", "button");
                        builder.AddAttribute(801, "class", "s");
                        // The script name is a button that opens that script through SelectByName.
                        // Its title reads "Open " plus the name.
                        builder.AddAttribute(802, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectByName(line.Script)));
                        builder.AddAttribute(803, "title", "Open " + line.Script);
                        builder.AddContent(804, line.Script);
                        builder.CloseElement();
                        builder.AddMarkupContent(805, "\n                                ");
                        builder.OpenElement(806, "span");
                        builder.AddAttribute(807, "class", "m");
                        builder.AddContent(808, line.Message);
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(809, "div");
                    builder.AddAttribute(810, "class", "scr-test");
                    builder.AddAttribute(811, "id", "scr-panel-test");
                    builder.AddAttribute(812, "role", "tabpanel");
                    builder.AddAttribute(813, "aria-labelledby", "scr-tab-test");
                    // The test tab delegates to ScriptConsole, passing the latest result, busy
                    // flag, title, error and dry-run flag. The component's clear action is routed
                    // to ClearTest.
                    builder.OpenComponent<ScriptConsole>(814);
                    builder.AddComponentParameter(815, "Result", _testResult);
                    builder.AddComponentParameter(816, "Busy", _testing);
                    builder.AddComponentParameter(817, "Title", _testTitle);
                    builder.AddComponentParameter(818, "Error", _testError);
                    builder.AddComponentParameter(819, "Mode", "server");
                    builder.AddComponentParameter(820, "DryRun", _testDryRun);
                    builder.AddComponentParameter(821, "OnClear", EventCallback.Factory.Create(this, ClearTest));
                    builder.AddComponentParameter(822, "EmptyText", "Press Test to dry-run the code in the editor.");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();

            // Toast
            if (_toast != null)
            {
                // The toast shows while _toast is non-null. Its style and icon follow _toastOk,
                // and role="status" with polite live announcement reads it without interrupting
                // the user.
                builder.OpenElement(823, "div");
                builder.AddAttribute(824, "class", "scr-toast " + (_toastOk ? "ok" : "bad"));
                builder.AddAttribute(825, "role", "status");
                builder.AddAttribute(826, "aria-live", "polite");
                builder.OpenComponent<Icon>(827);
                builder.AddComponentParameter(828, "Name", _toastOk ? "check" : "warn");
                builder.AddComponentParameter(829, "Size", 15);
                builder.CloseComponent();
                builder.OpenElement(830, "span");
                builder.AddContent(831, _toast);
                builder.CloseElement();
                builder.AddMarkupContent(832, "\n            ");
                builder.OpenElement(833, "button");
                builder.AddAttribute(834, "type", "button");
                builder.AddAttribute(835, "class", "scr-x");
                // Dismissing only clears _toast, and the toast disappears on the next render.
                builder.AddAttribute(836, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _toast = null));
                builder.AddAttribute(837, "aria-label", "Dismiss");
                builder.OpenComponent<Icon>(838);
                builder.AddComponentParameter(839, "Name", "x");
                builder.AddComponentParameter(840, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Version history drawer
            if (_historyOpen && _draft != null)
            {
                // The drawer needs both _historyOpen and a draft. The backdrop click and the ×
                // button both call CloseHistory, so either way leads through the same close path.
                builder.OpenElement(841, "div");
                builder.AddAttribute(842, "class", "drawer-backdrop");
                builder.AddAttribute(843, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseHistory));
                builder.CloseElement();
                builder.AddMarkupContent(844, "\n    ");
                builder.OpenElement(845, "aside");
                builder.AddAttribute(846, "class", "drawer scr-history");
                builder.AddAttribute(847, "role", "dialog");
                builder.AddAttribute(848, "aria-modal", "true");
                builder.AddAttribute(849, "aria-labelledby", "scr-hist-title");
                builder.AddAttribute(850, "tabindex", "-1");
                builder.AddAttribute(851, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HistoryKey));
                // The aside is a modal dialog with tabindex -1, so it can take focus from code
                // without joining the tab order. Its reference is stored in _historyEl, and its
                // keyboard events go to HistoryKey.
                builder.AddElementReferenceCapture(852, value => _historyEl = value);

                builder.OpenElement(853, "div");
                builder.AddAttribute(854, "class", "drawer-header");
                builder.OpenElement(855, "div");
                builder.AddMarkupContent(856, "<div class=\"drawer-kicker\">Version history</div>\n                ");
                builder.OpenElement(857, "h3");
                builder.AddAttribute(858, "id", "scr-hist-title");
                // The drawer title is the draft's current name, which can differ from the names
                // recorded on older revisions.
                builder.AddContent(859, _draft.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(860, "\n            ");
                builder.OpenElement(861, "button");
                builder.AddAttribute(862, "type", "button");
                builder.AddAttribute(863, "class", "modal-close");
                builder.AddAttribute(864, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseHistory));
                builder.AddAttribute(865, "aria-label", "Close version history");
                builder.AddContent(866, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(867, "\n        ");

                builder.OpenElement(868, "div");
                builder.AddAttribute(869, "class", "drawer-body");
                builder.AddMarkupContent(870, "<p class=\"form-hint\" style=\"margin-top:0;\">Every save keeps the previous version (the last 30). Loading one puts its code in the editor as unsaved changes. Review it, then save to restore.</p>");

                // The drawer uses the same priority as the list: skeleton rows while loading, then
                // an error, then an empty message when _revisions is null or empty, then the list.
                if (_revLoading)
                {
                    for (var row = 0; row < 4; row++)
                    {
                        builder.AddMarkupContent(871, "<div class=\"skeleton scr-skel\"></div>");
                    }
                }
                else if (_revError != null)
                {
                    builder.OpenElement(872, "div");
                    builder.AddAttribute(873, "class", "alert alert-error");
                    builder.AddAttribute(874, "role", "alert");
                    builder.AddContent(875, _revError);
                    builder.CloseElement();
                }
                else if (_revisions == null || _revisions.Count == 0)
                {
                    builder.AddMarkupContent(876, "<div class=\"empty-state compact\"><h3>No earlier versions</h3><p>Versions appear here after the script has been saved more than once.</p></div>");
                }
                else
                {
                    builder.OpenElement(877, "ul");
                    builder.AddAttribute(878, "class", "scr-rev-list");

                    foreach (var revision in _revisions)
                    {
                        // A revision is highlighted when its Id equals the preview's Id. With no
                        // preview, _revPreview?.Id is null and no row matches.
                        var isPreviewed = _revPreview?.Id == revision.Id;

                        builder.OpenElement(879, "li");
                        builder.OpenElement(880, "button");
                        builder.AddAttribute(881, "type", "button");
                        builder.AddAttribute(882, "class", "scr-rev " + (isPreviewed ? "active" : string.Empty));
                        builder.AddAttribute(883, "aria-pressed", isPreviewed ? "true" : "false");
                        // Clicking a revision calls PreviewRevision with the row's own revision,
                        // captured per iteration.
                        builder.AddAttribute(884, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewRevision(revision)));
                        builder.OpenElement(885, "span");
                        builder.AddAttribute(886, "class", "scr-rev-when");
                        // The save time is shown as a local date and time to the second. SavedBy
                        // falls back to "unknown" when it is null or empty, and the size is
                        // formatted by FormatSize.
                        builder.AddContent(887, LocalTime(revision.SavedAt).ToString("yyyy-MM-dd HH:mm:ss"));
                        builder.CloseElement();
                        builder.AddMarkupContent(888, "\n                                ");
                        builder.OpenElement(889, "span");
                        builder.AddAttribute(890, "class", "scr-rev-meta");
                        builder.AddContent(891, string.IsNullOrEmpty(revision.SavedBy) ? "unknown" : revision.SavedBy);
                        builder.AddMarkupContent(892, " · ");
                        builder.AddContent(893, FormatSize(revision.Size));
                        // The "was" note appears only for a different, non-empty revision name.
                        // For example, a version saved as "Pump A" while the draft is now "Pump B"
                        // shows · was “Pump A”.
                        builder.AddContent(894, revision.Name != _draft.Name && !string.IsNullOrEmpty(revision.Name)
                            ? " · was “" + revision.Name + "”"
                            : string.Empty);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();

                    // Below the list, the preview shows a skeleton while the chosen revision's
                    // code loads. It then shows a read-only editor with that code and an
                    // administrator-only "Load into editor" button that calls LoadRevision.
                    if (_revPreviewLoading)
                    {
                        builder.AddMarkupContent(895, "<div class=\"skeleton\" style=\"height:8rem;margin-top:0.75rem;\"></div>");
                    }
                    else if (_revPreview != null)
                    {
                        builder.OpenElement(896, "div");
                        builder.AddAttribute(897, "class", "scr-rev-preview");
                        builder.OpenElement(898, "div");
                        builder.AddAttribute(899, "class", "scr-rev-preview-head");
                        builder.OpenElement(900, "strong");
                        builder.AddContent(901, "Version of ");
                        // The preview heading is shown to the minute, while the list rows show
                        // seconds.
                        builder.AddContent(902, LocalTime(_revPreview.SavedAt).ToString("yyyy-MM-dd HH:mm"));
                        builder.CloseElement();
                        builder.AddMarkupContent(903, "\n                            ");
                        builder.OpenElement(904, "button");
                        builder.AddAttribute(905, "type", "button");
                        builder.AddAttribute(906, "class", "btn btn-primary btn-sm");
                        builder.AddAttribute(907, "disabled", !_isAdmin);
                        builder.AddAttribute(908, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRevision));
                        builder.AddAttribute(909, "title", _isAdmin ? "Put this code in the editor as unsaved changes" : "Only Administrators edit scripts");
                        builder.OpenComponent<Icon>(910);
                        builder.AddComponentParameter(911, "Name", "undo");
                        builder.AddComponentParameter(912, "Size", 14);
                        builder.CloseComponent();
                        builder.AddMarkupContent(913, "Load into editor\n                            ");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(914, "\n                        ");
                        builder.OpenComponent<CodeEditor>(915);
                        builder.AddComponentParameter(916, "Value", _revPreviewCode);
                        builder.AddComponentParameter(917, "ReadOnly", true);
                        builder.AddComponentParameter(918, "MinHeight", "120px");
                        builder.AddComponentParameter(919, "MaxHeight", "48vh");
                        builder.AddComponentParameter(920, "Mode", "server");
                        // The preview editor uses the revision Id as its DocumentKey and shows
                        // _revPreviewCode, separate from the main editor's _docKey and
                        // _draft.Code.
                        builder.AddComponentParameter(921, "DocumentKey", _revPreview.Id);
                        builder.AddComponentParameter(922, "AriaLabel", "Code of the selected version");
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // Confirmation / e-signature dialog
            builder.OpenComponent<ESignDialog>(923);
            // The dialog is always in the tree, and Show is _dlg != null. Each parameter has a
            // fallback for a null request: empty title and meaning, "OK", not dangerous and no
            // signature. Clearing _dlg is therefore what hides it.
            builder.AddComponentParameter(924, "Show", _dlg != null);
            builder.AddComponentParameter(925, "Title", _dlg?.Title ?? string.Empty);
            builder.AddComponentParameter(926, "Meaning", _dlg?.Meaning ?? string.Empty);
            builder.AddComponentParameter(927, "ConfirmText", _dlg?.ConfirmText ?? "OK");
            builder.AddComponentParameter(928, "Danger", _dlg?.Danger ?? false);
            builder.AddComponentParameter(929, "RequireSignature", _dlg?.RequireSign ?? false);
            builder.AddComponentParameter(930, "Busy", _dlgBusy);
            builder.AddComponentParameter(931, "Error", _dlgError);
            // Confirm stays disabled until DialogTypedOk holds. OnConfirm receives a pair of
            // strings from the dialog for ConfirmDialogAsync, and cancel goes to CancelDialog.
            builder.AddComponentParameter(932, "ConfirmDisabled", !DialogTypedOk);
            builder.AddComponentParameter(933, "ReasonPlaceholder", "e.g. Change request CR-1042");
            builder.AddComponentParameter(934, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, ConfirmDialogAsync));
            builder.AddComponentParameter(935, "OnCancel", EventCallback.Factory.Create(this, CancelDialog));
            builder.AddAttribute(936, "ChildContent", (RenderFragment)(dialog =>
            {
                // The dialog can render its body while no request exists. The early return keeps
                // the fragment from reading _dlg in that case.
                if (_dlg == null)
                {
                    return;
                }

                dialog.OpenElement(937, "div");
                dialog.AddAttribute(938, "class", "scr-dlg-body");
                // The body text is added as content, so it is HTML-encoded like the other request
                // fields.
                dialog.AddContent(939, _dlg.Body);
                dialog.CloseElement();

                // A type-to-confirm field appears only when the request names a word. Keystrokes
                // go into _dlgTyped, and the confirm button's enabled state comes from
                // DialogTypedOk on the next render.
                if (!string.IsNullOrEmpty(_dlg.TypeToConfirm))
                {
                    dialog.OpenElement(940, "div");
                    dialog.AddAttribute(941, "class", "form-group");
                    dialog.AddAttribute(942, "style", "margin-top:0.85rem;");
                    dialog.OpenElement(943, "label");
                    dialog.AddAttribute(944, "class", "form-label");
                    dialog.AddAttribute(945, "for", "scr-dlg-type");
                    dialog.AddContent(946, "Type ");
                    dialog.OpenElement(947, "strong");
                    dialog.AddContent(948, _dlg.TypeToConfirm);
                    dialog.CloseElement();
                    dialog.AddContent(949, " to confirm");
                    dialog.CloseElement();
                    dialog.AddMarkupContent(950, "\n                ");
                    dialog.OpenElement(951, "input");
                    dialog.AddAttribute(952, "id", "scr-dlg-type");
                    dialog.AddAttribute(953, "class", "form-control");
                    dialog.AddAttribute(954, "autocomplete", "off");
                    dialog.AddAttribute(955, "value", BindConverter.FormatValue(_dlgTyped));
                    dialog.AddAttribute(956, "oninput", EventCallback.Factory.CreateBinder(this, value => _dlgTyped = value, _dlgTyped));
                    dialog.SetUpdatesAttributeName("value");
                    dialog.CloseElement();
                    dialog.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(957, "\n\n");

            builder.OpenComponent<ConfirmDialog>(958);
            // A second, plain ConfirmDialog is rendered with no parameters and captured in
            // _confirm. It is reached from code through that reference rather than driven by
            // render state here.
            builder.AddComponentReferenceCapture(959, value => _confirm = (ConfirmDialog)value);
            builder.CloseComponent();
        }
    }
}
