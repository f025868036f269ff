// WriteActor (Security) is named without a using by Services, Scripting, Controllers and the OPC UA server.
global using ModbusDatalogger.Server.Security;
