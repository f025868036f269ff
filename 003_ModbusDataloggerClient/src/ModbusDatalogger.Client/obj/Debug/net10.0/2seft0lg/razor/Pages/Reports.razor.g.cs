#pragma warning disable 1591

namespace ModbusDatalogger.Client.Pages
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using ModbusDatalogger.Contracts;
#nullable restore
#line (4,2)-(7,5) "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
using ModbusDatalogger.Client.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line (7,7)-(40,5) "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line (40,6)-(41,5) "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
using ModbusDatalogger.Client.Components;

#line default
#line hidden
#nullable disable
    [Microsoft.AspNetCore.Authorization.Authorize]
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/reports")]
    public partial class Reports : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Reports | SENTRIQ Runtime");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");
            __builder.AddMarkupContent(4, @"<div class=""tabs""><a class=""tab-item active"" href=""/reports"" aria-current=""page"">Data export</a>
    <a class=""tab-item"" href=""/reports/process"">Process reports</a></div>

");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "filter-bar");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "form-group");
            __builder.AddMarkupContent(9, "<label class=\"form-label\">Connection</label>\n        ");
            __builder.OpenElement(10, "select");
            __builder.AddAttribute(11, "class", "form-control form-control-sm");
            __builder.AddAttribute(12, "value", 
#nullable restore
#line 62 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                  ConnectionSel

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(13, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line 62 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                     OnConnectionChanged

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenElement(14, "option");
            __builder.AddAttribute(15, "value");
            __builder.AddContent(16, "All connections");
            __builder.CloseElement();
#nullable restore
#line 64 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                       
            foreach (var c in Connections)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(17, "option");
            __builder.AddAttribute(18, "value", 
#nullable restore
#line 66 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                c.Id

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(19, 
#nullable restore
#line 66 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                       c.Name

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(20, 
#nullable restore
#line 66 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                         string.IsNullOrEmpty(c.IpAddress) ? "" : $" ({c.IpAddress})"

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(21, 
#nullable restore
#line 66 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                                  c.RecordCount > 0 ? $" · {c.RecordCount:N0} samples" : ""

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 67 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(22, "\n    ");
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "form-group");
            __builder.AddMarkupContent(25, "<label class=\"form-label\">Start Date</label>\n        ");
            __builder.OpenElement(26, "input");
            __builder.AddAttribute(27, "type", "datetime-local");
            __builder.AddAttribute(28, "class", "form-control form-control-sm");
            __builder.AddAttribute(29, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 73 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                          Filter.StartDate, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(30, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(
#nullable restore
#line 73 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                               this, __value => Filter.StartDate = __value, Filter.StartDate, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n    ");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "form-group");
            __builder.AddMarkupContent(34, "<label class=\"form-label\">End Date</label>\n        ");
            __builder.OpenElement(35, "input");
            __builder.AddAttribute(36, "type", "datetime-local");
            __builder.AddAttribute(37, "class", "form-control form-control-sm");
            __builder.AddAttribute(38, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 77 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                        Filter.EndDate, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(39, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(
#nullable restore
#line 77 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                             this, __value => Filter.EndDate = __value, Filter.EndDate, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n    ");
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "form-group");
            __builder.AddMarkupContent(43, "<label class=\"form-label\">Aggregation</label>\n        ");
            __builder.OpenElement(44, "select");
            __builder.AddAttribute(45, "class", "form-control form-control-sm");
            __builder.AddAttribute(46, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 81 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                            Filter.Aggregation

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(47, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(
#nullable restore
#line 81 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                           this, __value => Filter.Aggregation = __value, Filter.Aggregation));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(48, "option");
            __builder.AddAttribute(49, "value");
            __builder.AddContent(50, "None (Raw)");
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\n            ");
            __builder.OpenElement(52, "option");
            __builder.AddAttribute(53, "value", "1m");
            __builder.AddContent(54, "1 Minute");
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n            ");
            __builder.OpenElement(56, "option");
            __builder.AddAttribute(57, "value", "5m");
            __builder.AddContent(58, "5 Minutes");
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n            ");
            __builder.OpenElement(60, "option");
            __builder.AddAttribute(61, "value", "15m");
            __builder.AddContent(62, "15 Minutes");
            __builder.CloseElement();
            __builder.AddMarkupContent(63, "\n            ");
            __builder.OpenElement(64, "option");
            __builder.AddAttribute(65, "value", "1h");
            __builder.AddContent(66, "1 Hour");
            __builder.CloseElement();
            __builder.AddMarkupContent(67, "\n            ");
            __builder.OpenElement(68, "option");
            __builder.AddAttribute(69, "value", "1d");
            __builder.AddContent(70, "1 Day");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(71, "\n    ");
            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "form-group");
            __builder.AddMarkupContent(74, "<label class=\"form-label\">Function</label>\n        ");
            __builder.OpenElement(75, "select");
            __builder.AddAttribute(76, "class", "form-control form-control-sm");
            __builder.AddAttribute(77, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 90 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                           Filter.AggregateFunction

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(78, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(
#nullable restore
#line 90 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                               this, __value => Filter.AggregateFunction = __value, Filter.AggregateFunction));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(79, "option");
            __builder.AddAttribute(80, "value", "avg");
            __builder.AddContent(81, "Average");
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\n            ");
            __builder.OpenElement(83, "option");
            __builder.AddAttribute(84, "value", "min");
            __builder.AddContent(85, "Min");
            __builder.CloseElement();
            __builder.AddMarkupContent(86, "\n            ");
            __builder.OpenElement(87, "option");
            __builder.AddAttribute(88, "value", "max");
            __builder.AddContent(89, "Max");
            __builder.CloseElement();
            __builder.AddMarkupContent(90, "\n            ");
            __builder.OpenElement(91, "option");
            __builder.AddAttribute(92, "value", "sum");
            __builder.AddContent(93, "Sum");
            __builder.CloseElement();
            __builder.AddMarkupContent(94, "\n            ");
            __builder.OpenElement(95, "option");
            __builder.AddAttribute(96, "value", "count");
            __builder.AddContent(97, "Count");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(98, "\n    ");
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "form-group");
            __builder.AddAttribute(101, "style", "display:flex;align-items:end;gap:0.5rem;");
            __builder.OpenElement(102, "button");
            __builder.AddAttribute(103, "class", "btn btn-primary btn-sm");
            __builder.AddAttribute(104, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 95 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                            LoadData

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(105, "disabled", 
#nullable restore
#line 95 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                 Loading

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line 96 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
             if (Loading)
            {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(106, "<span class=\"spinner-sm\"></span>");
#nullable restore
#line 98 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(107, @"<svg width=""16"" height=""16"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2""><circle cx=""11"" cy=""11"" r=""8""></circle><line x1=""21"" y1=""21"" x2=""16.65"" y2=""16.65""></line></svg>
            Query
        ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(108, "\n\n");
            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", "glass-card mb-2");
            __builder.OpenElement(111, "div");
            __builder.AddAttribute(112, "class", "card-header");
            __builder.AddMarkupContent(113, "<h3>Tags</h3>\n        ");
            __builder.OpenElement(114, "div");
            __builder.AddAttribute(115, "class", "btn-group");
            __builder.AddAttribute(116, "style", "gap:0.4rem;align-items:center;flex-wrap:wrap;");
            __builder.OpenElement(117, "select");
            __builder.AddAttribute(118, "class", "form-control form-control-sm");
            __builder.AddAttribute(119, "style", "width:auto;max-width:240px;");
            __builder.AddAttribute(120, "aria-label", "Report presets");
            __builder.AddAttribute(121, "value", 
#nullable restore
#line 111 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                _preset?.Id.ToString() ?? string.Empty

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(122, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line 112 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                              OnPresetSelected

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenElement(123, "option");
            __builder.AddAttribute(124, "value");
            __builder.AddContent(125, 
#nullable restore
#line 114 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                     _presets.Count == 0 ? "No saved presets" : "Saved presets…"

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 115 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                   if (_presets.Any(p => p.Mine && !p.Shared))
                  {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(126, "optgroup");
            __builder.AddAttribute(127, "label", "My presets");
#nullable restore
#line 117 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                 foreach (var item in _presets.Where(p => p.Mine && !p.Shared))
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(128, "option");
            __builder.AddAttribute(129, "value", 
#nullable restore
#line 119 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                        item.Id

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(130, 
#nullable restore
#line 119 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                item.Name

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 120 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 122 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                   }

#line default
#line hidden
#nullable disable
#nullable restore
#line 123 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                   if (_presets.Any(p => p.Shared))
                  {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(131, "optgroup");
            __builder.AddAttribute(132, "label", "Shared");
#nullable restore
#line 125 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                 foreach (var item in _presets.Where(p => p.Shared))
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(133, "option");
            __builder.AddAttribute(134, "value", 
#nullable restore
#line 127 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                        item.Id

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(135, 
#nullable restore
#line 127 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                item.Name

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(136, 
#nullable restore
#line 127 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                            item.Mine ? string.Empty : $" ({item.OwnerName})"

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 128 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 130 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                   }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(137, "\n            ");
            __builder.OpenElement(138, "button");
            __builder.AddAttribute(139, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(140, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 133 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                         OpenSavePreset

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(141, "disabled", 
#nullable restore
#line 133 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                              SelectedTags.Count == 0

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(142, "Save preset…");
            __builder.CloseElement();
#nullable restore
#line 134 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
             if (_preset?.CanEdit == true)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(143, "button");
            __builder.AddAttribute(144, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(145, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DeletePreset));
            __builder.AddContent(146, "Delete");
            __builder.CloseElement();
#nullable restore
#line 138 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 139 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
             if (_preset != null && _canShare)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(147, "a");
            __builder.AddAttribute(148, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(149, "href", "/engineering/reports?preset=" + _preset.Id.ToString());
            __builder.AddAttribute(150, "title", "Email this preset automatically");
            __builder.AddMarkupContent(151, "Schedule…");
            __builder.CloseElement();
#nullable restore
#line 142 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 144 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            if (_presetOpen)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(152, "div");
            __builder.AddAttribute(153, "class", "trend-save");
            __builder.OpenElement(154, "div");
            __builder.AddAttribute(155, "class", "form-group");
            __builder.AddMarkupContent(156, "<label class=\"form-label\" for=\"rp-name\">Preset name</label>\n                ");
            __builder.OpenElement(157, "input");
            __builder.AddAttribute(158, "id", "rp-name");
            __builder.AddAttribute(159, "class", "form-control form-control-sm");
            __builder.AddAttribute(160, "placeholder", "Daily energy, all meters");
            __builder.AddAttribute(161, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 149 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                 _presetName

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(162, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(
#nullable restore
#line 149 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                   this, __value => _presetName = __value, _presetName));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(163, "\n            ");
            __builder.OpenElement(164, "label");
            __builder.AddAttribute(165, "class", "form-check");
            __builder.OpenElement(166, "input");
            __builder.AddAttribute(167, "type", "checkbox");
            __builder.AddAttribute(168, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 156 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                 _presetRelative

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(169, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(
#nullable restore
#line 156 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                       this, __value => _presetRelative = __value, _presetRelative));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddContent(170, " ");
            __builder.OpenElement(171, "span");
            __builder.AddContent(172, "Window: the last ");
            __builder.AddContent(173, 
#nullable restore
#line 158 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                  WindowHours()

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(174, " h when applied");
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 160 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                 if (_canShare)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(175, "label");
            __builder.AddAttribute(176, "class", "form-check");
            __builder.OpenElement(177, "input");
            __builder.AddAttribute(178, "type", "checkbox");
            __builder.AddAttribute(179, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 163 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                     _presetShared

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(180, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(
#nullable restore
#line 163 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                           this, __value => _presetShared = __value, _presetShared));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddContent(181, " ");
            __builder.AddMarkupContent(182, "<span>Share with everyone</span>");
            __builder.CloseElement();
#nullable restore
#line 165 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                }

#line default
#line hidden
#nullable disable
            __builder.OpenElement(183, "div");
            __builder.AddAttribute(184, "style", "display:flex;gap:0.4rem;");
#nullable restore
#line 167 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                 if (_preset?.CanEdit == true)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(185, "button");
            __builder.AddAttribute(186, "class", "btn btn-primary btn-sm");
            __builder.AddAttribute(187, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 169 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                 () => SavePreset(false)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(188, "Update “");
            __builder.AddContent(189, 
#nullable restore
#line 169 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                          _preset.Name

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(190, "”");
            __builder.CloseElement();
            __builder.AddMarkupContent(191, "\n                    ");
            __builder.OpenElement(192, "button");
            __builder.AddAttribute(193, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(194, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 170 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                 () => SavePreset(true)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(195, "Save as new");
            __builder.CloseElement();
#nullable restore
#line 171 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                }
                else
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(196, "button");
            __builder.AddAttribute(197, "class", "btn btn-primary btn-sm");
            __builder.AddAttribute(198, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 173 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                           () => SavePreset(true)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(199, "Save preset");
            __builder.CloseElement();
#nullable restore
#line 174 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                }

#line default
#line hidden
#nullable disable
            __builder.OpenElement(200, "button");
            __builder.AddAttribute(201, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(202, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 175 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                 () => _presetOpen = false

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(203, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 177 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.OpenElement(204, "div");
            __builder.AddAttribute(205, "class", "card-body");
#nullable restore
#line 179 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
     if (!_tagsLoaded)
    {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(206, "<span class=\"text-muted\" style=\"font-size:0.85rem;\">Loading tags…</span>");
#nullable restore
#line 181 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
    }
    else
    {

#line default
#line hidden
#nullable disable
            __builder.OpenComponent<global::ModbusDatalogger.Client.Components.TagTreePicker>(207);
            __builder.AddAttribute(208, "Tags", 
#nullable restore
#line 183 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
              _tagItems

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(209, "Selected", 
#nullable restore
#line 183 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                SelectedTags

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
#nullable restore
#line 184 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
    }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(210, "\n\n");
            __builder.OpenElement(211, "div");
            __builder.AddAttribute(212, "class", "glass-card mb-2");
            __builder.OpenElement(213, "div");
            __builder.AddAttribute(214, "class", "card-header");
            __builder.AddMarkupContent(215, "<h3><svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"var(--accent)\" stroke-width=\"2\" style=\"vertical-align:middle;margin-right:0.5rem;\"><path d=\"M18 20V10\"></path><path d=\"M12 20V4\"></path><path d=\"M6 20v-6\"></path></svg>\n            Data Chart\n        </h3>\n        ");
            __builder.OpenElement(216, "div");
            __builder.AddAttribute(217, "class", "btn-group");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(218);
            __builder.AddComponentParameter(219, "Roles", "Admin,Operator");
            __builder.AddAttribute(220, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) => {
                __builder2.AddMarkupContent(221, "<a class=\"tabs-link\" href=\"/engineering/reports\" title=\"Branding and scheduled reports are configured in Engineering\">Report templates →</a>");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(222, "\n            ");
            __builder.OpenElement(223, "button");
            __builder.AddAttribute(224, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(225, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 192 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                            DownloadExcel

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(226, "disabled", 
#nullable restore
#line 192 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                Exporting

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(227, @"<svg width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2""><path d=""M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4""></path><polyline points=""7 10 12 15 17 10""></polyline><line x1=""12"" y1=""15"" x2=""12"" y2=""3""></line></svg>
                Excel
            ");
            __builder.CloseElement();
            __builder.AddMarkupContent(228, "\n            ");
            __builder.OpenElement(229, "button");
            __builder.AddAttribute(230, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(231, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 193 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                            DownloadPdf

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(232, "disabled", 
#nullable restore
#line 193 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                Exporting

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(233, @"<svg width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2""><path d=""M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z""></path><polyline points=""14 2 14 8 20 8""></polyline></svg>
                PDF
            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(234, "\n    ");
            __builder.AddMarkupContent(235, "<div class=\"card-body\"><div class=\"chart-container\"><canvas id=\"reportChart\"></canvas></div></div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(236, "\n\n");
            __builder.OpenElement(237, "div");
            __builder.AddAttribute(238, "class", "glass-card");
            __builder.OpenElement(239, "div");
            __builder.AddAttribute(240, "class", "card-header");
            __builder.OpenElement(241, "h3");
            __builder.AddContent(242, "Data (");
            __builder.AddContent(243, 
#nullable restore
#line 204 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                  Report?.TotalCount ?? 0

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(244, " rows)");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(245, "\n    ");
            __builder.OpenElement(246, "div");
            __builder.AddAttribute(247, "class", "card-body");
#nullable restore
#line 206 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
             if (Loading)
            {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(248, "<div style=\"padding:2rem;text-align:center;\"><div class=\"spinner\"></div>\n                <p class=\"text-muted mt-1\">Loading data…</p></div>");
#nullable restore
#line 210 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }
            else if (Report == null || Report.Rows.Count == 0)
            {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(249, @"<div class=""empty-state""><div class=""icon"">📊</div>
                <h3>No Data Found</h3>
                <p>Adjust your filters and try again.</p></div>");
#nullable restore
#line 215 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }
            else
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(250, "div");
            __builder.AddAttribute(251, "class", "data-table-wrapper");
            __builder.OpenElement(252, "table");
            __builder.AddAttribute(253, "class", "data-table");
            __builder.OpenElement(254, "thead");
            __builder.OpenElement(255, "tr");
            __builder.AddMarkupContent(256, "<th>Timestamp</th>");
#nullable restore
#line 219 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                             foreach (var tag in Report.Tags)
                            {
                                var unit = Report.Units.TryGetValue(tag, out var u) && !string.IsNullOrEmpty(u) ? $" ({u})" : "";

#line default
#line hidden
#nullable disable
            __builder.OpenElement(257, "th");
            __builder.AddContent(258, 
#nullable restore
#line 221 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                         tag

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(259, 
#nullable restore
#line 221 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                unit

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 222 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(260, "\n                    ");
            __builder.OpenElement(261, "tbody");
#nullable restore
#line 224 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                         foreach (var row in Report.Rows)
                        {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(262, "tr");
            __builder.OpenElement(263, "td");
            __builder.AddAttribute(264, "class", "timestamp-cell");
            __builder.AddContent(265, 
#nullable restore
#line 227 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                          row.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 228 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                             foreach (var tag in Report.Tags)
                            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(266, "td");
            __builder.AddAttribute(267, "class", "value-cell");
            __builder.AddContent(268, 
#nullable restore
#line 230 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                         row.Values.TryGetValue(tag, out var v) && v.HasValue ? v.Value.ToString("F2") : "N/A"

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 231 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 232 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                        }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 234 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                if (Report.TotalPages > 1)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(269, "div");
            __builder.AddAttribute(270, "class", "pagination");
            __builder.OpenElement(271, "div");
            __builder.AddAttribute(272, "class", "pagination-info");
            __builder.AddMarkupContent(273, "\n                        Page ");
            __builder.AddContent(274, 
#nullable restore
#line 238 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                            Report.Page

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(275, " of ");
            __builder.AddContent(276, 
#nullable restore
#line 238 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                               Report.TotalPages

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(277, " (");
            __builder.AddContent(278, 
#nullable restore
#line 238 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                             Report.TotalCount

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(279, " total)\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(280, "\n                    ");
            __builder.OpenElement(281, "div");
            __builder.AddAttribute(282, "class", "pagination-buttons");
            __builder.OpenElement(283, "button");
            __builder.AddAttribute(284, "disabled", 
#nullable restore
#line 241 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                              Report.Page <= 1

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(285, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 241 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                       () => GoToPage(1)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(286, "«");
            __builder.CloseElement();
            __builder.AddMarkupContent(287, "\n                        ");
            __builder.OpenElement(288, "button");
            __builder.AddAttribute(289, "disabled", 
#nullable restore
#line 242 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                              Report.Page <= 1

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(290, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 242 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                       () => GoToPage(Report.Page - 1)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(291, "‹");
            __builder.CloseElement();
#nullable restore
#line 243 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                        for (int i = Math.Max(1, Report.Page - 2); i <= Math.Min(Report.TotalPages, Report.Page + 2); i++)
                        {
                            var pageNum = i;

#line default
#line hidden
#nullable disable
            __builder.OpenElement(292, "button");
            __builder.AddAttribute(293, "class", 
#nullable restore
#line 245 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                          pageNum == Report.Page ? "active" : ""

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(294, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 245 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                              () => GoToPage(pageNum)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(295, 
#nullable restore
#line 245 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                                                                pageNum

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 246 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                        }

#line default
#line hidden
#nullable disable
            __builder.OpenElement(296, "button");
            __builder.AddAttribute(297, "disabled", 
#nullable restore
#line 248 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                              Report.Page >= Report.TotalPages

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(298, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 248 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                       () => GoToPage(Report.Page + 1)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(299, "›");
            __builder.CloseElement();
            __builder.AddMarkupContent(300, "\n                        ");
            __builder.OpenElement(301, "button");
            __builder.AddAttribute(302, "disabled", 
#nullable restore
#line 249 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                              Report.Page >= Report.TotalPages

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(303, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 249 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                                                                                       () => GoToPage(Report.TotalPages)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(304, "»");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 251 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 251 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                 
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 257 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            if (!string.IsNullOrEmpty(ErrorMessage))
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(305, "div");
            __builder.AddAttribute(306, "class", "alert alert-error mt-2");
            __builder.AddContent(307, 
#nullable restore
#line 259 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
                ErrorMessage

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 260 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
            }

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
#nullable restore
#line 263 "/Users/developer/ProjectsIxtetor/Repositories/ModbusDatalogger/src/ModbusDatalogger.Client/Pages/Reports.razor"
      
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "preset")]
    public int? QueryPreset { get; set; }

    private ReportPivot? Report;
    private ReportFilter Filter = new()
    {
        StartDate = DateTime.Now.AddDays(-1),
        EndDate = DateTime.Now,
        Page = 1,
        PageSize = 50,
        AggregateFunction = "avg"
    };
    private List<ReportConnection> Connections = new();
    private string ConnectionSel = "";
    private List<TagCatalogItem> _tagItems = new();
    private HashSet<string> SelectedTags = new(StringComparer.OrdinalIgnoreCase);
    private bool _tagsLoaded;
    private bool Loading, Exporting, ChartCreated;
    private string? ErrorMessage;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        if (AuthState != null)
        {
            var state = await AuthState;
            var user = state.User;
            _canShare = user.IsInRole("Admin") || user.IsInRole("Operator");
        }
        await LoadConnections();
        await LoadTags();
        await LoadPresets();

        // Deep link: /reports?preset=7 opens with that preset applied.
        if (QueryPreset is int presetId && _presets.FirstOrDefault(p => p.Id == presetId) is { } shared)
            await ApplyPreset(shared);
    }

    private async Task LoadConnections()
    {
        try
        {
            var resp = await Api.GetReportConnectionsAsync();
            if (resp.Success && resp.Data != null) Connections = resp.Data;
        }
        catch { }
    }

    private async Task OnConnectionChanged(ChangeEventArgs e)
    {
        ConnectionSel = e.Value?.ToString() ?? "";
        Filter.ConnectionId = !string.IsNullOrEmpty(ConnectionSel) ? int.Parse(ConnectionSel) : null;
        Filter.Page = 1;
        await LoadTags();
        await LoadData();
    }

    private async Task LoadTags()
    {
        try
        {
            var all = await Catalog.GetAsync(false);
            _tagItems = all
                .Where(t => !t.IsSystem && t.DataType != TagDataType.String
                            && (Filter.ConnectionId == null || t.DeviceId == Filter.ConnectionId))
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var available = _tagItems.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            SelectedTags.RemoveWhere(t => !available.Contains(t));
            if (SelectedTags.Count == 0 && _tagItems.Count <= 40)
                SelectedTags.UnionWith(available);
        }
        catch { }
        _tagsLoaded = true;
    }

    private async Task LoadData()
    {
        if (SelectedTags.Count == 0) { ErrorMessage = "Select at least one tag."; return; }
        Loading = true;
        ErrorMessage = null;
        Filter.TagNames = SelectedTags.ToList();
        try
        {
            var result = await Api.GetReportPivotAsync(Filter);
            if (result.Success && result.Data != null)
            {
                Report = result.Data;
                await UpdateChart();
            }
            else
                ErrorMessage = result.Message ?? "Failed to load data.";
        }
        catch (Exception ex) { ErrorMessage = $"Error: {ex.Message}"; }
        finally { Loading = false; }
    }

    private async Task GoToPage(int page)
    {
        Filter.Page = page;
        await LoadData();
    }

    private async Task UpdateChart()
    {
        if (Report?.Rows == null || Report.Rows.Count == 0)
        {
            if (ChartCreated) { await JS.InvokeVoidAsync("ChartInterop.destroy", "reportChart"); ChartCreated = false; }
            return;
        }

        var grouped = Report.Tags.Select(tag => new
        {
            name = tag,
            data = Report.Rows
                .Where(r => r.Values.ContainsKey(tag) && r.Values[tag].HasValue)
                .OrderBy(r => r.Timestamp)
                .Select(r => new { x = r.Timestamp.ToString("o"), y = r.Values[tag]!.Value })
                .ToArray()
        }).ToArray();

        if (ChartCreated) await JS.InvokeVoidAsync("ChartInterop.destroy", "reportChart");
        await JS.InvokeVoidAsync("ChartInterop.createTimeSeriesChart", "reportChart", grouped, "Modbus Data");
        ChartCreated = true;
    }

    private async Task DownloadExcel()
    {
        Exporting = true;
        try
        {
            Filter.TagNames = SelectedTags.ToList();
            var bytes = await Api.DownloadExcelAsync(Filter);
            await DownloadFile(bytes, "report.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
        catch (Exception ex) { ErrorMessage = $"Export error: {ex.Message}"; }
        finally { Exporting = false; }
    }

    private async Task DownloadPdf()
    {
        Exporting = true;
        try
        {
            Filter.TagNames = SelectedTags.ToList();
            var bytes = await Api.DownloadPdfAsync(Filter);
            await DownloadFile(bytes, "report.pdf", "application/pdf");
        }
        catch (Exception ex) { ErrorMessage = $"Export error: {ex.Message}"; }
        finally { Exporting = false; }
    }

    private async Task DownloadFile(byte[] data, string fileName, string contentType)
    {
        var base64 = Convert.ToBase64String(data);
        await JS.InvokeVoidAsync("torroriaDownload", fileName, contentType, base64);
    }

    // --- Report presets (shared query configurations) ----------------------

    private List<ReportPresetDto> _presets = new();
    private ReportPresetDto? _preset;
    private bool _presetRelative = true;
    private bool _canShare;
    private bool _presetOpen, _presetShared;
    private string _presetName = "";

    private int WindowHours() =>
        Math.Max(1, (int)Math.Round(((Filter.EndDate ?? DateTime.Now) - (Filter.StartDate ?? DateTime.Now.AddDays(-1))).TotalHours));

    private async Task LoadPresets()
    {
        try
        {
            var resp = await Api.GetReportPresetsAsync();
            if (resp.Success && resp.Data != null) _presets = resp.Data;
        }
        catch { }
    }

    private async Task OnPresetSelected(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out var id)
            || _presets.FirstOrDefault(p => p.Id == id) is not { } p)
        {
            _preset = null;
            return;
        }
        await ApplyPreset(p);
    }

    private async Task ApplyPreset(ReportPresetDto p)
    {
        _preset = p;
        Filter.ConnectionId = p.ConnectionId;
        ConnectionSel = p.ConnectionId?.ToString() ?? string.Empty;
        Filter.Aggregation = p.Aggregation;
        Filter.AggregateFunction = p.AggregateFunction;
        if (p.PeriodHours > 0)
        {
            Filter.EndDate = DateTime.Now;
            Filter.StartDate = DateTime.Now.AddHours(-p.PeriodHours);
        }
        SelectedTags.Clear();
        SelectedTags.UnionWith(p.TagNames);
        await LoadTags();
        var missing = p.TagNames.Count - SelectedTags.Count;
        Filter.Page = 1;
        await LoadData();
        if (missing > 0)
            ErrorMessage = $"{missing} tag(s) in this preset no longer exist and were skipped.";
    }

    private void OpenSavePreset()
    {
        _presetName = _preset?.CanEdit == true ? _preset.Name : string.Empty;
        _presetShared = _preset?.Shared ?? false;
        _presetRelative = _preset == null || _preset.PeriodHours > 0;
        _presetOpen = true;
    }

    private async Task SavePreset(bool asNew)
    {
        try
        {
            var request = new ReportPresetDto
            {
                Id = asNew ? 0 : _preset?.Id ?? 0,
                Name = _presetName,
                Shared = _presetShared && _canShare,
                TagNames = SelectedTags.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList(),
                ConnectionId = Filter.ConnectionId,
                Aggregation = Filter.Aggregation ?? string.Empty,
                AggregateFunction = Filter.AggregateFunction ?? "avg",
                PeriodHours = _presetRelative ? WindowHours() : 0
            };
            var resp = await Api.SaveReportPresetAsync(request);
            if (!resp.Success || resp.Data == null)
            {
                ErrorMessage = resp.Message;
                return;
            }
            ErrorMessage = null;
            _presetOpen = false;
            await LoadPresets();
            _preset = _presets.FirstOrDefault(p => p.Id == resp.Data.Id) ?? resp.Data;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not save the preset: {ex.Message}";
        }
    }

    private async Task DeletePreset()
    {
        if (_preset == null || !await JS.InvokeAsync<bool>("confirm", $"Delete the preset '{_preset.Name}'?"))
            return;
        var resp = await Api.DeleteReportPresetAsync(_preset.Id);
        if (!resp.Success) { ErrorMessage = resp.Message; return; }
        _preset = null;
        await LoadPresets();
    }
}
}
