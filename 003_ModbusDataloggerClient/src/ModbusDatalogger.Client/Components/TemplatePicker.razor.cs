/*
 * Lets the user choose a device template, set a tag-name prefix and toggle alarm creation, all as
 * two-way bound parameters. The component never assigns its own Key, Prefix or CreateAlarms; it
 * raises the matching Changed callbacks and the parent supplies the new value on the next render.
 * Picking an option calls Pick, which fetches the template detail through ApiClient into _detail,
 * and that detail drives the preview section. The prefix entered by the user is applied to the
 * preview tag names immediately.
 */
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ModbusDatalogger.Client.Components;

/// <summary>Device-model picker for the template wizard: a category-grouped select, a tag-name
/// prefix input, and a preview of what the chosen template will create. The empty option clears the pick so
/// the wizard falls back to its explicit tag rows.</summary>
public class TemplatePicker : ComponentBase
{
    [Parameter] public List<DeviceTemplateSummary> Templates { get; set; } = [];
    [Parameter] public string? Key { get; set; }
    [Parameter] public EventCallback<string?> KeyChanged { get; set; }
    [Parameter] public string Prefix { get; set; } = "";
    [Parameter] public EventCallback<string> PrefixChanged { get; set; }
    [Parameter] public bool CreateAlarms { get; set; } = true;
    [Parameter] public EventCallback<bool> CreateAlarmsChanged { get; set; }
    [Inject] ApiClient Api { get; set; } = null!;

    /// <summary>
    /// Holds the detail for the last pick made in this component. It is set only by Pick, and it is
    /// null while nothing is picked.
    /// </summary>
    DeviceTemplateDto? _detail;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-row");

        // Device model select, grouped by category
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-group");
        builder.AddAttribute(4, "style", "flex:2;");
        builder.AddMarkupContent(5, "<label class=\"form-label\" for=\"tpl-pick\">Device model</label>\n        ");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "id", "tpl-pick");
        builder.AddAttribute(8, "class", "form-control");
        // A null Key matches the empty first option, so the select shows "Select...".
        builder.AddAttribute(9, "value", Key);
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Pick));
        builder.OpenElement(11, "option");
        // The placeholder option carries an empty value. Choosing it makes Pick clear the detail
        // and report null.
        builder.AddAttribute(12, "value");
        builder.AddContent(13, "Select...");
        builder.CloseElement();
        // GroupBy keeps categories in order of first appearance, and templates in list order
        // within each. An option reads like "Name (24 tags)".
        foreach (var category in Templates.GroupBy(t => t.Category))
        {
            builder.OpenElement(14, "optgroup");
            builder.AddAttribute(15, "label", category.Key);
            foreach (var template in category)
            {
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", template.Key);
                builder.AddContent(18, template.DisplayName);
                builder.AddContent(19, " (");
                builder.AddContent(20, template.TagCount);
                builder.AddContent(21, " tags)");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n    ");

        // Tag name prefix
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "form-group");
        builder.AddMarkupContent(25, "<label class=\"form-label\" for=\"tpl-prefix\">Tag name prefix</label>\n        ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "id", "tpl-prefix");
        builder.AddAttribute(28, "class", "form-control");
        builder.AddAttribute(29, "value", Prefix);
        // The prefix is reported on change (commit or blur), not per keystroke. A null value is
        // reported as an empty string.
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => PrefixChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty)));
        builder.AddAttribute(31, "placeholder", "MCC1_");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_detail != null)
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "style", "margin:0.2rem 0;");
            builder.AddContent(34, _detail.Description);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_detail.Notes))
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "alert alert-warning");
                builder.AddAttribute(37, "style", "font-size:0.85rem;");
                builder.AddContent(38, _detail.Notes);
                builder.CloseElement();
            }

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "form-hint");
            builder.AddContent(41, "Source: ");
            builder.AddContent(42, _detail.Source);
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n    ");

            var tagCount = _detail.Tags.Count;
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "form-hint");
            builder.AddContent(46, "Creates: ");
            // At most 12 names are shown, each with the prefix. Prefix "MCC1_" on tag "Current"
            // gives "MCC1_Current", and a 15-tag template ends with " … (+3)".
            builder.AddContent(47, string.Join(", ", _detail.Tags.Select(t => (Prefix ?? string.Empty) + t.Name).Take(12)));
            builder.AddContent(48, tagCount > 12 ? $" … (+{tagCount - 12})" : string.Empty);
            builder.CloseElement();

            // The checkbox appears only when the template defines alarms.
            if (_detail.Alarms.Count > 0)
            {
                builder.OpenElement(49, "label");
                builder.AddAttribute(50, "class", "form-check");
                builder.OpenElement(51, "input");
                builder.AddAttribute(52, "type", "checkbox");
                builder.AddAttribute(53, "checked", CreateAlarms);
                // Anything other than a boolean true counts as unchecked.
                builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => CreateAlarmsChanged.InvokeAsync(e.Value is bool isChecked && isChecked)));
                builder.CloseElement();
                builder.AddMarkupContent(55, "\n            ");
                builder.OpenElement(56, "span");
                builder.AddContent(57, "Also create the standard alarms: ");
                builder.AddContent(58, string.Join(", ", _detail.Alarms.Select(a => a.Name)));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }

    async Task Pick(ChangeEventArgs e)
    {
        var key = e.Value?.ToString();
        // The detail is loaded before KeyChanged fires, so it is already in place when the parent
        // rerenders. If the response's Data is null, the preview stays hidden.
        _detail = string.IsNullOrEmpty(key) ? null : (await Api.GetTemplateAsync(key)).Data;
        await KeyChanged.InvokeAsync(string.IsNullOrEmpty(key) ? null : key);
    }
}
