/*
 * Unit tests, with no server, for licensing and for the shared contract helpers. Licensing keys
 * are signed with a freshly generated ECDSA key and checked with its public half, covering a valid
 * key, each problem the validator reports, and how editions nest their features and limits. The
 * contract tests run expressions against a fake scope, round-trip a tag through CSV, parse Modbus
 * and S7 addresses by style, check scaling both ways and the tag validation rules.
 */
using System.Security.Cryptography;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;

namespace ModbusDatalogger.Tests;

public class LicensingTests
{
    /// <summary>
    /// A fixed clock keeps the expiry check independent of the real date; the MAC set is the
    /// machine list the validator compares each key against.
    /// </summary>
    static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    static readonly HashSet<string> Macs = ["AA-BB-CC-DD-EE-01"];

    /// <summary>
    /// Each call makes a new key pair and hands back only a verifier holding its public key, so a
    /// key verifies only with the verifier returned with it.
    /// </summary>
    static (string Key, ECDsa Verifier) Issue(DateOnly? expires = null, string mac = "AA-BB-CC-DD-EE-01")
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(signer.ExportSubjectPublicKeyInfo(), out _);
        // These fields are what the first test reads back after verification.
        var info = new LicenseInfo
        {
            Customer = "Acme Water", Mac = mac, Edition = ProductEdition.Scada,
            Features = EditionDefaults.Features(ProductEdition.Scada), MaxConnections = 5, MaxTags = 2500,
            IssuedOn = new DateOnly(2026, 1, 1), ExpiresOn = expires, Serial = 42,
        };
        return (LicenseKey.Create(info, signer), verifier);
    }

    [Fact]
    public void A_signed_key_verifies_with_the_issuers_public_key()
    {
        var (key, verifier) = Issue();
        var check = LicenseValidator.Check(key, verifier, Macs, Now);
        Assert.True(check.IsValid);
        Assert.Equal("Acme Water", check.License!.Customer);
        Assert.Equal(ProductEdition.Scada, check.License.Edition);
        Assert.Contains(Feature.Hmi, check.License.Features);
        Assert.Equal(2500, check.License.MaxTags);
    }

    [Fact]
    public void Bad_keys_each_give_their_problem()
    {
        var (key, verifier) = Issue();
        // Flips one letter or digit from the middle onward, to A or to B if it already was A, so
        // the text always changes; skipping other characters keeps the shape intact, and the check
        // fails on the signature rather than the format.
        var chars = key.ToCharArray();
        var i = key.Length / 2;
        while (!char.IsLetterOrDigit(chars[i])) i++;
        chars[i] = chars[i] == 'A' ? 'B' : 'A';
        Assert.Equal(LicenseProblem.Signature, LicenseValidator.Check(new string(chars), verifier, Macs, Now).Problem);
        // An untouched key checked against a different key pair's verifier also fails on the
        // signature.
        Assert.Equal(LicenseProblem.Signature, LicenseValidator.Check(key, LicenseSigningKey.CreateVerifier(), Macs, Now).Problem);
        // Text of the wrong shape gives Invalid, blank text gives Missing, and four dash-separated
        // groups of five gives LegacyFormat.
        Assert.Equal(LicenseProblem.Invalid, LicenseValidator.Check("PDL-NOT-A-KEY", verifier, Macs, Now).Problem);
        Assert.Equal(LicenseProblem.Missing, LicenseValidator.Check("  ", verifier, Macs, Now).Problem);
        Assert.Equal(LicenseProblem.LegacyFormat, LicenseValidator.Check("ABCDE-12345-FGHJK-67890", verifier, Macs, Now).Problem);
        // Validly signed for a MAC not in the machine list.
        var (other, v2) = Issue(mac: "AA-BB-CC-DD-EE-99");
        Assert.Equal(LicenseProblem.WrongMachine, LicenseValidator.Check(other, v2, Macs, Now).Problem);
        // Expires the day before the fixed clock.
        var (old, v3) = Issue(expires: new DateOnly(2026, 5, 31));
        Assert.Equal(LicenseProblem.Expired, LicenseValidator.Check(old, v3, Macs, Now).Problem);
    }

    [Fact]
    public void Editions_include_the_features_of_the_edition_below()
    {
        // Tiers nest: Logger has ModbusRtu but not Hmi, Scada adds Hmi but not OpcUa, and Plant
        // has every Feature value.
        Assert.True(EditionDefaults.IsEnabled(Feature.ModbusRtu, ProductEdition.Logger));
        Assert.False(EditionDefaults.IsEnabled(Feature.Hmi, ProductEdition.Logger));
        Assert.True(EditionDefaults.IsEnabled(Feature.Hmi, ProductEdition.Scada));
        Assert.False(EditionDefaults.IsEnabled(Feature.OpcUa, ProductEdition.Scada));
        Assert.Equal(Enum.GetValues<Feature>().Length, EditionDefaults.Features(ProductEdition.Plant).Count);
        Assert.Equal(ProductEdition.Plant, EditionDefaults.RequiredEdition(Feature.Interop));
        var logger = LicenseEntitlement.ForEdition(ProductEdition.Logger);
        // Logger allows one connection and 250 tags, while Plant has no MaxTags value.
        Assert.Equal((1, 250), (logger.MaxConnections, logger.MaxTags!.Value));
        Assert.Null(LicenseEntitlement.ForEdition(ProductEdition.Plant).MaxTags);
        // Lower-case input is accepted and normalized to upper case.
        Assert.True(MacAddress.TryNormalize("aa-bb-cc-dd-ee-01", out var mac));
        Assert.Equal("AA-BB-CC-DD-EE-01", mac);
    }
}

public class ContractsTests
{
    /// <summary>
    /// Known tags read from the dictionary, with Good quality only for known names; Param knows
    /// only Line, Var always gives 0.0 and Now is fixed.
    /// </summary>
    sealed class Scope(Dictionary<string, double> tags) : IExprScope
    {
        public bool TryTag(string name, out double value) => tags.TryGetValue(name, out value);
        public string Quality(string name) => tags.ContainsKey(name) ? "Good" : "Bad";
        public string Param(string name) => name == "Line" ? "L1" : "";
        public object Var(string name) => 0.0;
        public DateTime Now => new(2026, 1, 1);
    }

    [Fact]
    public void Expressions_parse_evaluate_and_report_errors()
    {
        var scope = new Scope(new() { ["Tank.Level"] = 40, ["Pump.Run"] = 1 });
        // 40 * 2 + 2 gives 82, so multiplication binds before addition.
        Assert.Equal(82.0, Expr.Number(Expr.Eval("{Tank.Level} * 2 + 2", scope)));
        // 1 == 1 and 40 > 10 are both true, so the conjunction is truthy.
        Assert.True(Expr.Truthy(Expr.Eval("{Pump.Run} == 1 && {Tank.Level} > 10", scope)));
        // Names come back without braces; Order sorts them so the assert does not depend on the
        // order returned.
        Assert.Equal(["Pump.Run", "Tank.Level"], Expr.TagRefs("{Tank.Level} + {Pump.Run}").Order());
        // Validate returns null for a valid expression and a message otherwise.
        Assert.NotNull(Expr.Validate("1 + * 2"));
        Assert.Null(Expr.Validate("max(1, 2)"));
        // Eval throws on an unclosed bracket, while TryEval hands back the fallback instead.
        Assert.Throws<ExprException>(() => Expr.Eval("(1 + 2", scope));
        Assert.Equal("fallback", Expr.TryEval("1 +", scope, "fallback"));
    }

    [Fact]
    public void Tag_csv_exports_and_imports_back()
    {
        // The description holds a comma, so the round trip also shows the field survives CSV
        // quoting.
        var tag = new TagDto
        {
            Name = "Tank.Level", DeviceId = 1, RegisterType = RegisterType.HoldingRegister, Address = 9,
            DataType = TagDataType.Float32, ByteOrder = ByteOrder.CDAB, Unit = "m", Description = "Level, main tank",
            ScalingType = ScalingType.Linear, RawHigh = 1000, ScaledHigh = 10, Access = TagAccess.ReadWrite,
        };
        // The first callback gives, per tag, the device name, protocol and address style used to
        // write its row.
        var csv = TagCsv.Export([tag], _ => ("PLC1", DeviceProtocol.ModbusTcp, AddressStyle.Modicon), _ => "Tanks");
        var warnings = new List<string>();
        var rec = Assert.Single(TagCsv.Parse(csv, warnings));
        Assert.Empty(warnings);
        var back = new TagDto();
        // Apply returns the problems found; an empty list means every field was applied.
        Assert.Empty(TagCsv.Apply(rec, back, DeviceProtocol.ModbusTcp, AddressStyle.Modicon));
        Assert.Equal((tag.Name, tag.Address, tag.DataType, tag.ByteOrder, tag.Description, tag.Access),
            (back.Name, back.Address, back.DataType, back.ByteOrder, back.Description, back.Access));
        Assert.Equal((1000.0, 10.0), (back.RawHigh, back.ScaledHigh));
        // An unknown column produces a warning that names it.
        TagCsv.Parse("Name,Bogus\nA,1", warnings);
        Assert.Contains(warnings, w => w.Contains("Bogus"));
        // An address too large for the style gives at least one problem from Apply.
        var bad = TagCsv.Apply(TagCsv.Parse("Tag Name,Address\nX,99999999", new())[0], new TagDto(), DeviceProtocol.ModbusTcp, AddressStyle.Modicon);
        Assert.NotEmpty(bad);
    }

    [Fact]
    public void Modbus_and_s7_addresses_parse_by_style()
    {
        // In Modicon style the leading 4 picks the holding table over the Coil default, and 0010
        // less one gives offset 9.
        Assert.True(ModbusAddress.TryParse("40010", AddressStyle.Modicon, RegisterType.Coil, out var a, out _));
        Assert.Equal(new ParsedAddress(RegisterType.HoldingRegister, 9, null), a);
        // In one-based style the IR prefix picks input registers, 5 becomes offset 4, and .3 is
        // the bit.
        Assert.True(ModbusAddress.TryParse("IR 5.3", AddressStyle.OneBased, RegisterType.HoldingRegister, out a, out _));
        Assert.Equal(new ParsedAddress(RegisterType.InputRegister, 4, 3), a);
        // A bare number in zero-based style takes the default table and keeps its value.
        Assert.True(ModbusAddress.TryParse("7", AddressStyle.ZeroBased, RegisterType.Coil, out a, out _));
        Assert.Equal(new ParsedAddress(RegisterType.Coil, 7, null), a);
        // A bit suffix on a coil is refused with an error that mentions Bit.
        Assert.False(ModbusAddress.TryParse("C1.2", AddressStyle.OneBased, RegisterType.Coil, out _, out var err));
        Assert.Contains("Bit", err);
        Assert.False(ModbusAddress.TryParse("XX1", AddressStyle.OneBased, RegisterType.Coil, out _, out _));
        Assert.Equal("40010", ModbusAddress.Format(RegisterType.HoldingRegister, 9, null, AddressStyle.Modicon));

        // DB 10, byte 4, bit 0, word-sized.
        Assert.True(S7Addresses.TryParse("DB10.DBW4", out var s7, out _));
        Assert.Equal(new S7Address(S7Area.Db, 10, 4, 0, S7Size.Word), s7);
        Assert.True(S7Addresses.TryParse("M3.1", out s7, out _));
        Assert.Equal("M3.1", s7.ToString());
        // A bit-sized data block address without a bit number is refused.
        Assert.False(S7Addresses.TryParse("DB1.DBX0", out _, out _));
        // M3.1 is a bit, so a Float32 type check returns a message.
        Assert.NotNull(S7Addresses.CheckType(s7, TagDataType.Float32));
    }

    [Fact]
    public void Scaling_maps_both_ways_and_clamps()
    {
        // 12000 lies halfway through 4000..20000 and maps to 50; 30000 would map to 162.5 but
        // ClampHigh caps it at 100; ToRaw maps 50 back to 12000.
        var t = new TagDto { ScalingType = ScalingType.Linear, RawLow = 4000, RawHigh = 20000, ScaledLow = 0, ScaledHigh = 100, ClampHigh = 100 };
        Assert.Equal(50, Scaling.ToEngineering(t, 12000), 6);
        Assert.Equal(100, Scaling.ToEngineering(t, 30000), 6);
        Assert.Equal(12000, Scaling.ToRaw(t, 50), 6);
        // 100 * 0.1 - 5 gives 5.
        var g = new TagDto { ScalingType = ScalingType.ScaleOffset, Gain = 0.1, Offset = -5 };
        Assert.Equal(5, Scaling.ToEngineering(g, 100), 6);
        // The square root of 25/100 is 0.5, times the span of 10 gives 5.
        var sq = new TagDto { ScalingType = ScalingType.SquareRoot, RawLow = 0, RawHigh = 100, ScaledLow = 0, ScaledHigh = 10 };
        Assert.Equal(5, Scaling.ToEngineering(sq, 25), 6);
    }

    [Fact]
    public void Tag_rules_validate_names_addresses_and_types()
    {
        var ok = new TagDto { Name = "Pump1.Speed", RegisterType = RegisterType.HoldingRegister, Address = 0, DataType = TagDataType.Float32 };
        Assert.Empty(TagRules.Validate(ok, DeviceProtocol.ModbusTcp));
        // A leading underscore or a comma makes a name invalid.
        Assert.NotNull(TagRules.ValidateName("_reserved"));
        Assert.NotNull(TagRules.ValidateName("a,b"));
        // An OPC UA tag with an empty NodeId is invalid.
        Assert.NotEmpty(TagRules.Validate(new TagDto { Name = "X", NodeId = "" }, DeviceProtocol.OpcUa));
        // Counts are 16-bit registers: Float32 takes 2 and Float64 takes 4.
        Assert.Equal(2, TagRules.WordCount(TagDataType.Float32));
        Assert.Equal(4, TagRules.WordCount(TagDataType.Float64));
        Assert.False(TagRules.IsWritableTable(RegisterType.InputRegister));
        Assert.True(TagRules.UsesSymbolicAddress(DeviceProtocol.SiemensS7));
        // Holding register offset 0 is formatted one-based as 40001.
        Assert.Equal("40001", TagRules.FormatAddress(ok, DeviceProtocol.ModbusTcp));
    }
}
