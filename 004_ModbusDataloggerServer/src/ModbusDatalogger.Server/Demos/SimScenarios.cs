namespace ModbusDatalogger.Server.Demos;

/// <summary>The process models the simulator can run, by the name the API accepts. D17.</summary>
public static class SimScenarios
{
    public const string WaterTreatment = "wtp";

    public static ISimProcessModel? Create(string name) => name switch
    {
        WaterTreatment => new WaterTreatmentModel(),
        _ => null
    };

    /// <summary>True for generators the process model owns — the random walks must leave those alone.</summary>
    public static bool IsModelDriven(string generator) => generator is "Model" or "Input";
}
