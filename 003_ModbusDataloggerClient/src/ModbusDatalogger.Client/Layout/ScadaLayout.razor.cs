using Microsoft.AspNetCore.Components;

namespace ModbusDatalogger.Client.Layout
{
    /// <summary>
    /// Chrome-free shell for the kiosk diagram: renders the page body only.
    /// </summary>
    public partial class ScadaLayout : LayoutComponentBase { }
}
