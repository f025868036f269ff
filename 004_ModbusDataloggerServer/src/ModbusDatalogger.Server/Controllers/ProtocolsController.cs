/*
 * Builds the fixed catalogue of device protocols the configuration UI offers, attaching each
 * protocol's display text, allowed data types, default settings and capability flags. Licensing is
 * checked once per request through the feature gate. One result controls the OPC UA, Siemens S7
 * and EtherNet/IP entries, and another controls the MQTT entry. For an unlicensed entry,
 * RequiredEdition names the edition that enables it. The list is rebuilt on every call, and its
 * order here is the order clients receive.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>The protocols the configuration UI can build devices for, with their field defaults.</summary>
[ApiController]
[Route("api/protocols")]
[Authorize]
public class ProtocolsController : ControllerBase
{
    /// <summary>
    /// IFeatureGate comes from the action's FromServices parameter; the controller has no
    /// constructor or state.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<ApiResponse<List<ProtocolDescriptor>>>> Get([FromServices] IFeatureGate features)
    {
        // Both feature checks are awaited before the list is built, so every entry gated by the
        // same check reports the same answer within one response.
        var opcUa = await features.IsEnabledAsync(Feature.OpcUa);
        var cloudMqtt = await features.IsEnabledAsync(Feature.Mqtt);
        // Only the two Modbus entries set RegisterTypes. They share this one list instance, so a
        // change to it affects both.
        var modbusRegisters = new List<RegisterType>
            { RegisterType.HoldingRegister, RegisterType.InputRegister, RegisterType.Coil, RegisterType.DiscreteInput };
        // Each entry's DataTypes is a fresh copy made with ToList from the rule sets at request
        // time. Defaults comes from DeviceSettings.CreateDefault for that protocol.
        var list = new List<ProtocolDescriptor>
        {
            new()
            {
                // Licensed is set only on entries behind a feature; the Modbus and Internal
                // entries leave it at the ProtocolDescriptor default. RequiredEdition is null when
                // licensed and otherwise holds the text of FeatureGate.RequiredEdition. For
                // example, when the OpcUa check returns false, the OPC UA, S7 and EtherNet/IP
                // entries all carry the OpcUa edition name.
                Protocol = DeviceProtocol.ModbusTcp,
                DisplayName = "Modbus TCP",
                Description = "PLCs, meters and gateways on Ethernet (port 502).",
                RegisterTypes = modbusRegisters,
                DataTypes = TagRules.RegisterDataTypes.ToList(),
                Defaults = DeviceSettings.CreateDefault(DeviceProtocol.ModbusTcp)
            },
            new()
            {
                Protocol = DeviceProtocol.ModbusRtu,
                DisplayName = "Modbus RTU",
                Description = "RS-485/RS-232 serial devices, directly or through a serial-to-Ethernet gateway.",
                RegisterTypes = modbusRegisters,
                DataTypes = TagRules.RegisterDataTypes.ToList(),
                Defaults = DeviceSettings.CreateDefault(DeviceProtocol.ModbusRtu)
            },
            new()
            {
                Protocol = DeviceProtocol.OpcUa,
                DisplayName = "OPC UA",
                Description = "OPC UA servers (PLCs, SCADA, historians). Browse the address space to pick tags.",
                Licensed = opcUa,
                RequiredEdition = opcUa ? null : FeatureGate.RequiredEdition(Feature.OpcUa).ToString(),
                SupportsBrowse = true,
                UsesNodeId = true,
                DataTypes = TagRules.OpcUaDataTypes.ToList(),
                Defaults = DeviceSettings.CreateDefault(DeviceProtocol.OpcUa)
            },
            new()
            {
                Protocol = DeviceProtocol.SiemensS7,
                DisplayName = "Siemens S7",
                Description = "S7-300/400/1200/1500 over Ethernet (ISO-on-TCP, port 102) with absolute addresses such as DB1.DBD4, MW20, I0.0.",
                Licensed = opcUa,
                RequiredEdition = opcUa ? null : FeatureGate.RequiredEdition(Feature.OpcUa).ToString(),
                UsesNodeId = true,
                DataTypes = S7Addresses.DataTypes.ToList(),
                Defaults = DeviceSettings.CreateDefault(DeviceProtocol.SiemensS7)
            },
            new()
            {
                Protocol = DeviceProtocol.EtherNetIp,
                DisplayName = "EtherNet/IP (Allen-Bradley)",
                Description = "ControlLogix, CompactLogix and Micro800 by controller tag name (CIP).",
                Licensed = opcUa,
                RequiredEdition = opcUa ? null : FeatureGate.RequiredEdition(Feature.OpcUa).ToString(),
                UsesNodeId = true,
                DataTypes = LogixTags.DataTypes.ToList(),
                Defaults = DeviceSettings.CreateDefault(DeviceProtocol.EtherNetIp)
            },
            new()
            {
                Protocol = DeviceProtocol.MqttSubscribe,
                DisplayName = "MQTT (subscribe)",
                Description = "IIoT sensors, gateways and edge devices publishing to a broker: plain values, JSON fields or Sparkplug B metrics.",
                Licensed = cloudMqtt,
                RequiredEdition = cloudMqtt ? null : FeatureGate.RequiredEdition(Feature.Mqtt).ToString(),
                UsesNodeId = true,
                DataTypes = MqttSources.DataTypes.ToList(),
                Defaults = DeviceSettings.CreateDefault(DeviceProtocol.MqttSubscribe)
            },
            new()
            {
                Protocol = DeviceProtocol.Internal,
                DisplayName = "Calculated & memory",
                Description = "No hardware: expressions (sums, ratios, kWh/m³), totalisers, run-hours, start counters and operator-set values.",
                UsesNodeId = true,
                DataTypes = TagRules.InternalDataTypes.ToList(),
                Defaults = DeviceSettings.CreateDefault(DeviceProtocol.Internal)
            }
        };
        // Every protocol is returned whether licensed or not; clients use Licensed to tell which
        // ones can be used.
        return Ok(ApiResponse<List<ProtocolDescriptor>>.Ok(list));
    }
}
