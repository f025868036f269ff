/*
 * Integration tests that drive the server's integration endpoints through an admin HTTP client and
 * watch the effect on a peer run inside the test. The peers are an MQTT broker that records the
 * last payload per topic, an HttpListener that records InfluxDB write requests and answers with a
 * status the test can switch, and the OPC UA endpoint the server reports back. The server works on
 * background timers, so each test polls with a bounded number of retries before asserting. A
 * separate class builds the OPC UA node manager directly over a TagRegistry to check value refresh
 * and write refusal without HTTP.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services.OpcUaServer;
using MQTTnet.Server;
using Opc.Ua;
using Opc.Ua.Server;
using Xunit;

namespace ModbusDatalogger.Tests;

/// <summary>
/// Classes in the same xUnit collection share the WebFixture and do not run in parallel, so
/// server-wide settings changed here are seen by the other tests in it.
/// </summary>
[Collection("wtp")]
public class IntegrationsTests(WebFixture web)
{
    [Fact]
    public async Task The_mqtt_publisher_sends_tag_values_to_a_broker()
    {
        var admin = await WtpDemo.AdminWithDemoAsync(web);
        var port = ServerFixture.FreePort();
        // Only the latest payload per topic is kept, so repeated publishes overwrite and the
        // asserts see the most recent value.
        var received = new ConcurrentDictionary<string, string>();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        broker.InterceptingPublishAsync += e =>
        {
            // ToArray is the System.Buffers extension that flattens the payload sequence into one
            // array before UTF-8 decoding.
            received[e.ApplicationMessage.Topic] = Encoding.UTF8.GetString(e.ApplicationMessage.Payload.ToArray());
            return Task.CompletedTask;
        };
        await broker.StartAsync();
        try
        {
            // A one-second interval with onlyOnChange off makes the publisher send on every cycle,
            // so the wait below only needs the first cycles after the save.
            var saved = await ServerFixture.ReadAsync(await admin.PutAsJsonAsync("/api/integrations/mqtt", new
            {
                enabled = true, brokerHost = "127.0.0.1", brokerPort = port, baseTopic = "sentriq-test",
                publishIntervalSec = 1, onlyOnChange = false, retain = false, payloadFormat = "Json"
            }));
            Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
            // Up to 80 tries 250 ms apart, about 20 seconds, ending early once the LT101 topic
            // arrives; on timeout the asserts below fail.
            for (var i = 0; i < 80 && !received.ContainsKey("sentriq-test/tags/LT101"); i++) await Task.Delay(250);

            Assert.Contains("sentriq-test/status", received.Keys);
            // If the topic never arrived, the indexer throws KeyNotFoundException and the test
            // fails there.
            using var doc = JsonDocument.Parse(received["sentriq-test/tags/LT101"]);
            Assert.Equal(JsonValueKind.Number, doc.RootElement.GetProperty("v").ValueKind);
            Assert.Equal("Good", doc.RootElement.GetProperty("quality").GetString());
            var status = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/integrations/mqtt/status"))).GetProperty("data");
            Assert.True(status.GetProperty("connected").GetBoolean());
        }
        finally
        {
            // Disabling in finally leaves the shared server with the publisher off for the rest of
            // the collection, even when an assert above failed.
            await admin.PutAsJsonAsync("/api/integrations/mqtt", new { enabled = false, brokerHost = "", baseTopic = "sentriq-test" });
            await broker.StopAsync();
        }
    }

    [Fact]
    public async Task A_forwarder_sends_new_history_rows_to_influxdb_and_moves_its_watermark_only_on_success()
    {
        var admin = await WtpDemo.AdminWithDemoAsync(web);
        var port = ServerFixture.FreePort();
        var bodies = new ConcurrentQueue<(string Path, string Body)>();
        // Captured by the listener loop, so setting it later changes the status of every following
        // response.
        var status = 204;
        using var influx = new HttpListener();
        influx.Prefixes.Add($"http://127.0.0.1:{port}/");
        influx.Start();
        // Serves one request at a time until Stop; after Stop, GetContextAsync throws and ends
        // this discarded task.
        _ = Task.Run(async () =>
        {
            while (influx.IsListening)
            {
                var ctx = await influx.GetContextAsync();
                using (var reader = new StreamReader(ctx.Request.InputStream))
                    bodies.Enqueue((ctx.Request.Url!.PathAndQuery, await reader.ReadToEndAsync()));
                ctx.Response.StatusCode = status;
                ctx.Response.Close();
            }
        });

        // Created disabled so that only the manual run calls below trigger a send, and filtered to
        // the one device the line assertions expect.
        var created = await ServerFixture.ReadAsync(await admin.PostAsJsonAsync("/api/integrations/forwarders", new
        {
            name = "Influx test", kind = "InfluxDb", enabled = false, endpoint = $"http://127.0.0.1:{port}", org = "plant",
            target = "wtp", token = "", tagFilter = "WTP PLC (demo)", intervalSec = 30, batchSize = 5000
        }));
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        var id = created.GetProperty("data").GetProperty("id").GetInt32();

        JsonElement run = default;
        // The first pass always runs because run starts as Undefined; it repeats once a second, up
        // to 60 times, while the run reports "nothing new", since history rows may not be stored
        // yet.
        for (var i = 0; i < 60 && (run.ValueKind == JsonValueKind.Undefined || run.GetProperty("message").GetString()!.Contains("nothing new")); i++)
        {
            if (i > 0) await Task.Delay(1000);
            run = await ServerFixture.ReadAsync(await admin.PostAsync($"/api/integrations/forwarders/{id}/run", null));
            Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        }
        Assert.Contains("row(s) sent", run.GetProperty("message").GetString());
        // Exactly one write request, so every pending row went in a single batch, which the batch
        // size of 5000 allows.
        var sent = Assert.Single(bodies);
        Assert.StartsWith("/api/v2/write?org=plant&bucket=wtp&precision=ms", sent.Path);
        // InfluxDB line protocol escapes spaces in tag values with a backslash, so the device name
        // appears with each space preceded by a backslash.
        Assert.All(sent.Body.Split('\n', StringSplitOptions.RemoveEmptyEntries), l => Assert.Contains(",device=WTP\\ PLC\\ (demo)", l));
        var watermark = run.GetProperty("data").GetProperty("forwardedUpToUtc").GetDateTime();
        // With precision=ms the timestamp is the last space-separated field of each line; the
        // maximum is the newest row sent.
        var lastTs = sent.Body.Split('\n', StringSplitOptions.RemoveEmptyEntries).Max(l => long.Parse(l[(l.LastIndexOf(' ') + 1)..]));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(lastTs).UtcDateTime, watermark);

        // From here every write is answered 500; runs with no new rows keep succeeding without a
        // request, so the loop retries until new rows exist and a run fails.
        status = 500;
        JsonElement failed = run;
        for (var i = 0; i < 30 && failed.GetProperty("success").GetBoolean(); i++)
        {
            await Task.Delay(1000);
            failed = await ServerFixture.ReadAsync(await admin.PostAsync($"/api/integrations/forwarders/{id}/run", null));
        }
        Assert.False(failed.GetProperty("success").GetBoolean());
        Assert.StartsWith("InfluxDB 500", failed.GetProperty("data").GetProperty("lastError").GetString());
        // A failed write leaves the watermark where the last success put it, so those rows are
        // still pending for a later run.
        Assert.Equal(watermark, failed.GetProperty("data").GetProperty("forwardedUpToUtc").GetDateTime());
        influx.Stop();
    }

    [Fact]
    public async Task The_opc_ua_server_starts_from_the_interop_settings_and_reports_its_endpoint()
    {
        var admin = await web.AdminAsync();
        var port = ServerFixture.FreePort();
        // The Modbus server stays disabled so only the OPC UA server starts from this save.
        var saved = await ServerFixture.ReadAsync(await admin.PutAsJsonAsync("/api/integrations/interop", new
        {
            modbusServerEnabled = false, modbusServerPort = 1502, modbusServerUnitId = 1, modbusMap = Array.Empty<object>(),
            opcUaServerEnabled = true, opcUaServerPort = port
        }));
        Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
        JsonElement s = default;
        // Up to 40 reads 250 ms apart; on timeout s holds the last status and the assert below
        // fails with it.
        for (var i = 0; i < 40; i++)
        {
            s = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/integrations/interop"))).GetProperty("data");
            if (s.GetProperty("opcUaServerStatus").GetString()!.StartsWith("Running")) break;
            await Task.Delay(250);
        }
        Assert.StartsWith("Running at opc.tcp://", s.GetProperty("opcUaServerStatus").GetString());
        Assert.EndsWith($":{port}/torroria", s.GetProperty("opcUaEndpointUrl").GetString());
    }
}

public class OpcUaAddressSpaceTests
{
    [Fact]
    public void The_address_space_takes_the_registry_values_and_refuses_writes_without_an_operator_account()
    {
        var registry = new TagRegistry();
        // Tag id 7 is laid out under the name Level, which is how Publish(7, ...) below reaches
        // the node named Level.
        registry.SetLayout([], [(7, "Level", 1)]);
        var tag = new UaTag { Name = "Level", Device = "PLC", DataType = TagDataType.Float32, Writable = true };
        // The manager is built without a running server; AllowWrites and Writable are both on, so
        // the refusals below come from the caller's identity.
        var nodes = new TagNodeManager(new ServerInternalData(), new ApplicationConfiguration(), [tag], registry, null!,
            new InteropSettings { OpcUaServerAllowWrites = true }, NullLogger.Instance);
        nodes.CreateAddressSpace(new Dictionary<NodeId, IList<IReference>>());
        var node = (BaseDataVariableState)nodes.Find(new NodeId("Level", nodes.NamespaceIndex))!;
        // Before any value is published the node carries a bad status.
        Assert.True(StatusCode.IsBad(node.StatusCode));

        registry.Publish(7, 42.5, DateTime.UtcNow);
        // Refresh copies the registry's latest value into the node; without it the node keeps its
        // bad status.
        nodes.Refresh();
        Assert.Equal((42.5, true), (node.Value, StatusCode.IsGood(node.StatusCode)));

        // Both an anonymous context and one with the Viewer role must be refused.
        foreach (var who in new[] { null, new RoleUserIdentity("viewer1", "Viewer") })
        {
            var result = node.WriteAttribute(new ServerSystemContext { UserIdentity = who }, Attributes.Value, NumericRange.Empty, new QualifiedName(""), new DataValue(new Variant(10.0)));
            Assert.Equal(Opc.Ua.StatusCodes.BadUserAccessDenied, result.StatusCode.Code);
        }
        // The refused writes left the published value in place.
        Assert.Equal(42.5, node.Value);
    }
}
