/*
 * Shows a side drawer listing the saved versions of one screen or recipe document and loads a
 * chosen version back into the editor. Each time the drawer opens with a saved document (DocId >
 * 0), it fetches the revision summaries through ApiClient.GetRevisionsAsync. Clicking a row
 * fetches that revision in full, raises OnLoad with its JSON, and then asks the parent to close
 * the drawer through ShowChanged. The drawer never hides itself; it renders nothing only once the
 * parent passes Show as false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components;

public class RevisionsDrawer : ComponentBase
{
    [Inject]
    private ApiClient Api { get; set; } = null!;

    [Parameter]
    public bool Show { get; set; }

    [Parameter]
    public EventCallback<bool> ShowChanged { get; set; }

    /// <summary>"screen" (default) or "recipe" — which history the drawer shows.</summary>
    [Parameter]
    public string DocType { get; set; } = "screen";

    [Parameter]
    public int DocId { get; set; }

    /// <summary>Dialog title the entries belong to, shown in the header.</summary>
    [Parameter]
    public string Title { get; set; } = "";

    /// <summary>Fires with the saved design JSON when the operator loads a version.</summary>
    [Parameter]
    public EventCallback<string> OnLoad { get; set; }

    /// <summary>
    /// Holds the result of the last successful fetch and is replaced wholesale by each Refresh.
    /// </summary>
    private List<RevisionSummary> _items = new();
    private bool _loading;
    private bool _wasShown;
    /// <summary>
    /// Id of the revision currently being fetched, or 0 when none is.
    /// </summary>
    private long _busy;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hiding renders nothing but keeps the fetched items and any error in memory.
        if (!Show)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rev-scrim");
        // A click on the scrim closes the drawer, just like the close button.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();

        builder.OpenElement(3, "aside");
        builder.AddAttribute(4, "class", "rev-drawer");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-label", "Version history");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "rev-head");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "history");
        builder.AddComponentParameter(12, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(13, " <strong>Version history</strong> ");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "rev-sub");
        builder.AddContent(16, Title);
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "tb-btn");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(21, "aria-label", "Close");
        builder.OpenComponent<Icon>(22);
        builder.AddComponentParameter(23, "Name", "x");
        builder.AddComponentParameter(24, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "rev-body");
        // The order of checks matters. An unsaved document never shows a spinner or an error, and
        // an error takes priority over the list, so a failed Load hides the entries until the next
        // open fetches again.
        if (DocId <= 0)
        {
            builder.AddMarkupContent(27, "<div class=\"rev-empty\">Save the document once to start its history.</div>");
        }
        else if (_loading)
        {
            builder.AddMarkupContent(28, "<div class=\"rev-empty\"><span class=\"spinner-sm\"></span> Loading…</div>");
        }
        else if (_error != null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "alert alert-error");
            builder.AddContent(31, _error);
            builder.CloseElement();
        }
        else if (_items.Count == 0)
        {
            builder.AddMarkupContent(32, "<div class=\"rev-empty\">No earlier versions yet. Each save keeps the version it replaces (up to 30).</div>");
        }
        else
        {
            builder.OpenElement(33, "ol");
            builder.AddAttribute(34, "class", "rev-list");
            foreach (var item in _items)
            {
                // Copied into a local so that each row's click handler and busy check refer to
                // that row's id.
                var rid = item.Id;
                builder.OpenElement(35, "li");

                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "rev-when");
                // Converted to local time and shown as, for example, "05 Mar 2024 14:07:09".
                builder.AddContent(38, item.SavedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss"));
                builder.CloseElement();

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "rev-meta");
                builder.AddContent(41, item.SavedBy ?? "unknown");
                builder.AddMarkupContent(42, " · ");
                builder.AddContent(43, item.Name);
                builder.AddMarkupContent(44, " · ");
                builder.AddContent(45, Size(item.Size));
                builder.CloseElement();

                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "class", "btn btn-ghost btn-sm");
                // Only the row being loaded is disabled and shows a spinner; the other rows stay
                // clickable.
                builder.AddAttribute(48, "disabled", _busy == rid);
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Load(rid)));
                if (_busy == rid)
                {
                    builder.AddMarkupContent(50, "<span class=\"spinner-sm\"></span>");
                }
                builder.AddMarkupContent(51, " Load into editor");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Fresh fetch on every open, so versions saved since the last open show up.
        if (Show && !_wasShown && DocId > 0)
        {
            await Refresh();
        }
        // Tracking the last Show value means that closing resets the latch, so the next open
        // fetches again.
        _wasShown = Show;
    }

    private async Task Refresh()
    {
        _loading = true;
        // Cleared before the fetch so that a stale error does not hide the spinner or the new
        // results.
        _error = null;
        try
        {
            var r = await Api.GetRevisionsAsync(DocType, DocId);
            if (r.Success)
            {
                _items = r.Data ?? new List<RevisionSummary>();
            }
            else
            {
                // The previous _items are kept, but the error branch in the render hides them.
                _error = r.Message ?? "History could not be loaded.";
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Reset in finally so that a thrown call cannot leave the drawer stuck on the spinner.
            _loading = false;
        }
    }

    private async Task Load(long id)
    {
        _busy = id;
        try
        {
            var r = await Api.GetRevisionAsync(id);
            if (r.Success && r.Data != null)
            {
                // OnLoad is awaited before closing, so the parent has the JSON before it is asked
                // to hide the drawer.
                await OnLoad.InvokeAsync(r.Data.Json);
                await Close();
            }
            else
            {
                _error = r.Message ?? "That version could not be loaded.";
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = 0;
        }
    }

    /// <summary>
    /// This only reports false to the parent; the drawer disappears once the parent passes Show
    /// back as false.
    /// </summary>
    private Task Close() => ShowChanged.InvokeAsync(false);

    /// <summary>
    /// For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 2048 gives "2 KB", because the
    /// "0.#" format drops a trailing zero.
    /// </summary>
    private static string Size(long bytes) => bytes >= 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes} B";
}
