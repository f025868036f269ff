using ModbusDatalogger.Client.Services;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
namespace ModbusDatalogger.Client.Components
{
    /// <summary>
    /// Hosts every open faceplate window: the HMI can raise several at once, each opens where you
    /// <b>clicked it</b> (a device's blocks spread out rather than stacking), each draggable by its
    /// title bar and layered so the one you press comes to the front. Mount once per page.
    /// <see cref="OpenAsync"/> opens / focuses the widget's window;
    /// <see cref="HasFaceplate"/> tells callers whether a widget has a real operator window.
    /// </summary>
    public class HmiFaceplateHost : ComponentBase
    {
        private const int MaxOpen = 4;           // cap how many windows sit on the HMI at once
        private const double Width = 340;        // matches .fp width in app.css
        private readonly List<Open> _open = new();
        private (Open Widget, double StartX, double StartY, double OrigX, double OrigY)? _drag;
        private double _vw = 1280, _vh = 720;    // viewport CSS px: open next to the click, clamp in-screen
        private int _z;

        [Parameter] public IReadOnlyDictionary<string, double> Values { get; set; } = new Dictionary<string, double>();
        [Parameter] public IReadOnlyDictionary<string, string> Qualities { get; set; } = new Dictionary<string, string>();
        [Parameter] public Func<string, List<double>>? HistoryFor { get; set; }
        [Parameter] public IReadOnlyList<ActiveAlarm> Alarms { get; set; } = Array.Empty<ActiveAlarm>();
        [Parameter] public bool CanControl { get; set; }
        [Parameter] public EventCallback<HmiWidget> OnCommand { get; set; }
        [Inject] private IJSRuntime JS { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            foreach (var open in _open)
            {
                var fp = open;
                builder.OpenComponent<HmiFaceplate>(0);
                builder.AddComponentParameter(1, "Widget", fp.Widget);
                builder.AddComponentParameter(2, "X", fp.X);
                builder.AddComponentParameter(3, "Y", fp.Y);
                builder.AddComponentParameter(4, "Z", fp.Z);
                builder.AddComponentParameter(5, "Values", Values);
                builder.AddComponentParameter(6, "Qualities", Qualities);
                builder.AddComponentParameter(7, "HistoryFor", HistoryFor);
                builder.AddComponentParameter(8, "Alarms", Alarms);
                builder.AddComponentParameter(9, "CanControl", CanControl);
                builder.AddComponentParameter(10, "OnCommand", EventCallback.Factory.Create<HmiWidget>(this, OnCommand));
                builder.AddComponentParameter(11, "OnClose", EventCallback.Factory.Create(this, () => Close(fp)));
                builder.AddComponentParameter(12, "OnFocus", EventCallback.Factory.Create(this, () => Focus(fp)));
                builder.AddComponentParameter(13, "OnDragStart",
                    EventCallback.Factory.Create<PointerEventArgs>(this, e => StartDrag(fp, e)));
                builder.SetKey(fp.Key);
                builder.CloseComponent();
            }
            if (_drag.HasValue)
            {
                // full-screen layer that follows the pointer while a window is being dragged
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "fp-drag-layer");
                builder.AddAttribute(16, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, Drag));
                builder.AddAttribute(17, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, EndDrag));
                builder.AddAttribute(18, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, EndDrag));
                builder.CloseElement();
            }
        }

        // Operator-window widgets only: a faceplate-bearing, equip- or tag-bound block.
        public bool HasFaceplate(HmiWidget w)
            => !string.IsNullOrEmpty(w.Faceplate) && (!string.IsNullOrEmpty(w.Equip) || !string.IsNullOrEmpty(w.Tag));

        public async Task OpenAsync(HmiWidget w, MouseEventArgs e)
        {
            var key = (w.Faceplate + "|" + (string.IsNullOrEmpty(w.Equip) ? w.Tag : w.Equip)).ToUpperInvariant();
            var existing = _open.FirstOrDefault(o => o.Key == key);
            if (existing != null) { Focus(existing); return; }          // already open → raise to front
            try
            {                       // refresh the viewport each open so the clamp tracks the real window
                var vp = await JS.InvokeAsync<double[]>("torroriaViewport");
                if (vp != null && vp.Length == 2) { _vw = vp[0]; _vh = vp[1]; }
            }
            catch { }
            double x = e.ClientX + 18;
            if (x + Width > _vw) x = e.ClientX - Width - 18;
            var f = new Open { Key = key, Widget = w, X = Math.Clamp(x, 8, Math.Max(8, _vw - Width - 8)),
                                               Y = Math.Clamp(e.ClientY - 90, 56, Math.Max(56, _vh - 470)),
                                               Z = ++_z };
            _open.Add(f);
            if (_open.Count > MaxOpen) _open.RemoveAt(0);               // shed the oldest when over the cap
            StateHasChanged();
        }

        public void CloseAll() { _open.Clear(); _drag = null; StateHasChanged(); }

        private void Close(Open f) { _open.Remove(f); if (ReferenceEquals(_drag?.Widget, f)) _drag = null; }
        private void Focus(Open f) { if (f.Z != _z) f.Z = ++_z; }

        private sealed class Open
        {
            public string Key = "";
            public HmiWidget Widget = new();
            public double X, Y;
            public int Z;
        }
        private void StartDrag(Open f, PointerEventArgs e)
        {
            if (e.Button != 0) return;
            Focus(f);                                // grabbing a window raises it
            _drag = (f, e.ClientX, e.ClientY, f.X, f.Y);
        }
        private void Drag(PointerEventArgs e)
        {
            if (_drag is not { } d) return;
            // Clamp loosely, only so the title bar can't go off-screen.
            d.Widget.X = Math.Clamp(d.OrigX + e.ClientX - d.StartX, -(Width - 60), _vw - 60);
            d.Widget.Y = Math.Clamp(d.OrigY + e.ClientY - d.StartY, 0, _vh - 40);
        }
        private void EndDrag() => _drag = null;
    }
}
