using System.Net.NetworkInformation;

namespace ModbusDatalogger.Licensing;

/// <summary>
/// The network adapters that identify a machine, for licensing.
/// The licensing code here only ever compares MACs to MACs.
/// </summary>
public static class MachineIdentity
{
    /// <summary>
    /// Adapter names that are VPN/virtual clients and similar: these come and go
    /// with the software installed or running, so they must never be locked to.
    /// A licensed machine must carry its identity on real hardware alone.
    /// </summary>
    private static readonly string[] VirtualMarkers =
    {
        "virtual", "hyper-v", "vmware", "virtualbox", "vbox", "vpn", "tap-",
        "tap adapter", "wintun", "tailscale", "wireguard", "zerotier", "npcap",
        "loopback", "bluetooth", "kernel debug", "teredo", "isatap", "pseudo",
        "docker", "vethernet", "openvpn", "nordlynx", "pangp", "anyconnect",
    };

    /// <summary>
    /// The real, hardware adapters on this machine, wired ones first, then up ones.
    /// <para/>
    /// Virtual, tunnel, loopback and Bluetooth adapters are filtered out: they
    /// change under a running machine (VPN connect/disconnect, a Hyper-V/Docker/
    /// Npcap adapter coming and going as services start), so a licence locked to
    /// one would stop validating even though the physical hardware had
    /// not changed. The remaining adapters are distinguished by physical MAC.
    /// </summary>
    public static IReadOnlyList<NetworkAdapter> GetLicensableAdapters()
    {
        var raw =
            from nic in Interfaces()
            let mac = MacOf(nic)
            where mac is not null && IsHardware(nic) && !IsLocallyAdministered(mac)
            select new NetworkAdapter(
                mac,
                nic.Name,
                nic.Description,
                IsUp: nic.OperationalStatus == OperationalStatus.Up,
                IsWireless: nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);

        return raw
            .DistinctBy(a => a.Mac)
            .OrderBy(a => a.IsWireless)        // wired first
            .ThenByDescending(a => a.IsUp)     // then up ones
            .ThenBy(a => a.Mac, StringComparer.Ordinal)   // deterministic, not scan order
            .ToList();
    }

    /// <summary>Every adapter MAC on the machine, including the virtual ones.
    /// Used only to validate a key against whichever adapter was chosen;
    /// never as the candidate list.</summary>
    public static IReadOnlySet<string> GetAllMacs() =>
        Interfaces().Select(MacOf).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<NetworkInterface> Interfaces()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // No network stack at all; an empty machine just can't be licensed.
            return Array.Empty<NetworkInterface>();
        }
    }

    private static string? MacOf(NetworkInterface nic)
    {
        try
        {
            var bytes = nic.GetPhysicalAddress().GetAddressBytes();
            if (bytes.Length != 6 || bytes.All(b => b == 0)) return null;
            return MacAddress.Format(bytes);
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    private static bool IsHardware(NetworkInterface nic)
    {
        // Only these interface kinds are hardware. Tunnel, loopback, ppp and the
        // rest are left out.
        if (nic.NetworkInterfaceType is not
            (NetworkInterfaceType.Ethernet
             or NetworkInterfaceType.Ethernet3Megabit
             or NetworkInterfaceType.FastEthernetFx
             or NetworkInterfaceType.FastEthernetT
             or NetworkInterfaceType.Wireless80211
             or NetworkInterfaceType.GigabitEthernet))
        {
            return false;
        }

        var text = (nic.Description + " " + nic.Name).ToLowerInvariant();
        return !VirtualMarkers.Any(text.Contains);
    }

    /// <summary>Locally-administered addresses are not real hardware and can
    /// change at will. Virtualisation software sets them.</summary>
    private static bool IsLocallyAdministered(string mac) =>
        (Convert.ToByte(mac[..2], 16) & 0b10) != 0;
}

/// <summary>An adapter whose MAC can identify this machine.</summary>
public sealed record NetworkAdapter(
    string Mac,
    string Name,
    string Description,
    bool IsUp,
    bool IsWireless);
