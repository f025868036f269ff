using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Services;

/// <summary>
/// The project's tag list, fetched once and shared by every picker and page.
/// Dropped when the server reports a catalog change or a page edits tags.
/// </summary>
public sealed class TagCatalogService
{
    private readonly ApiClient _api;
    private Task<List<TagCatalogItem>?>? _load;

    public TagCatalogService(ApiClient api, LiveDataService live)
    {
        _api = api;
        live.OnCatalogChanged += Invalidate;
    }

    public async Task<List<TagCatalogItem>> GetAsync(bool refresh = false)
    {
        if (refresh || _load is null) _load = LoadAsync();
        var load = _load;
        if (await load is { } tags) return tags;
        if (_load == load) _load = null; // a failed load is not kept: the next caller asks again
        return new List<TagCatalogItem>();
    }

    public async Task<TagCatalogItem?> FindAsync(string name) =>
        (await GetAsync()).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Invalidate() => _load = null;

    private async Task<List<TagCatalogItem>?> LoadAsync()
    {
        try
        {
            var r = await _api.GetTagCatalogAsync();
            if (r is { Success: true, Data: not null }) return r.Data.Tags;
        }
        catch (HttpRequestException) { }
        return null;
    }
}
