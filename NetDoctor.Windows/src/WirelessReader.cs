/*
 * Adds the Wi-Fi link details to each wireless adapter from the WLAN service: signal quality,
 * radio type, band, channel and link rates of the current connection. Interfaces are matched to
 * adapters by GUID. A disconnected interface is NotConnected. Windows withholds the details when
 * location access is off for desktop apps, which gives RestrictedByWindows; a missing service or a
 * failed call gives Unavailable. Both add one limitation note instead of failing.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Windows.Interop;

namespace NetDoctor.Windows;

internal static unsafe class WirelessReader
{
    public static List<AdapterFacts> Apply(List<AdapterFacts> adapters, List<string> limitations)
    {
        // Without a wireless adapter the WLAN service is not asked at all.
        if (!adapters.Any(ConfigurationReader.IsWireless))
        {
            return adapters;
        }

        IntPtr client;
        int status;
        try
        {
            status = Wlan.WlanOpenHandle(Wlan.ClientVersion, IntPtr.Zero, out _, out client);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Windows without the wireless LAN service, such as a server, has no WLAN API.
            limitations.Add("Wi-Fi details could not be read: this Windows has no wireless LAN service.");
            return Mark(adapters, _ => new WirelessDetails { Availability = WirelessDetailsAvailability.Unavailable });
        }
        if (status != Wlan.ErrorSuccess)
        {
            limitations.Add($"Wi-Fi details could not be read: the WLAN AutoConfig service did not answer (error {status}).");
            return Mark(adapters, _ => new WirelessDetails { Availability = WirelessDetailsAvailability.Unavailable });
        }

        List<AdapterFacts> result;
        try
        {
            var details = ReadInterfaces(client);
            // An adapter the service does not list gets no details.
            result = Mark(adapters, adapter => Guid.TryParse(adapter.Id, out var guid) && details.TryGetValue(guid, out var found)
                ? found
                : new WirelessDetails { Availability = WirelessDetailsAvailability.Unavailable });
        }
        finally
        {
            Wlan.WlanCloseHandle(client, IntPtr.Zero);
        }

        if (result.Any(a => ConfigurationReader.IsWireless(a) && a.Wireless.Availability == WirelessDetailsAvailability.RestrictedByWindows))
        {
            limitations.Add("Windows withheld the Wi-Fi signal details because location access is off for desktop apps.");
        }
        if (result.Any(a => ConfigurationReader.IsWireless(a) && a.Wireless.Availability == WirelessDetailsAvailability.Unavailable))
        {
            limitations.Add("The Wi-Fi signal details of some wireless adapters could not be read.");
        }
        return result;
    }

    private static List<AdapterFacts> Mark(List<AdapterFacts> adapters, Func<AdapterFacts, WirelessDetails> details) =>
        adapters.Select(a => ConfigurationReader.IsWireless(a) ? a with { Wireless = details(a) } : a).ToList();

    /// <summary>The details of every interface the service lists, keyed by interface GUID.</summary>
    private static Dictionary<Guid, WirelessDetails> ReadInterfaces(IntPtr client)
    {
        var result = new Dictionary<Guid, WirelessDetails>();
        if (Wlan.WlanEnumInterfaces(client, IntPtr.Zero, out var list) != Wlan.ErrorSuccess || list == null)
        {
            return result;
        }

        try
        {
            // Items follow the 8-byte list header.
            var items = (Wlan.InterfaceInfo*)((byte*)list + 8);
            for (uint i = 0; i < list->NumberOfItems; i++)
            {
                var guid = items[i].InterfaceGuid;
                result[guid] = Read(client, &guid);
            }
        }
        finally
        {
            Wlan.WlanFreeMemory(list);
        }
        return result;
    }

    private static WirelessDetails Read(IntPtr client, Guid* guid)
    {
        var status = Wlan.WlanQueryInterface(
            client, guid, Wlan.OpcodeCurrentConnection, IntPtr.Zero, out _, out var data, IntPtr.Zero);
        // An interface without a connection answers with an invalid state.
        if (status == Wlan.ErrorInvalidState)
        {
            return new WirelessDetails { Availability = WirelessDetailsAvailability.NotConnected };
        }
        if (status == Wlan.ErrorAccessDenied)
        {
            return new WirelessDetails { Availability = WirelessDetailsAvailability.RestrictedByWindows };
        }
        if (status != Wlan.ErrorSuccess || data == null)
        {
            return new WirelessDetails { Availability = WirelessDetailsAvailability.Unavailable };
        }

        try
        {
            var connection = (Wlan.ConnectionAttributes*)data;
            if (connection->State != Wlan.InterfaceStateConnected)
            {
                return new WirelessDetails { Availability = WirelessDetailsAvailability.NotConnected };
            }
            // Rates come in kilobits per second: 866700 becomes 866.7 Mbps.
            return new WirelessDetails
            {
                Availability = WirelessDetailsAvailability.Available,
                SignalQualityPercent = (int)Math.Min(connection->SignalQuality, 100u),
                PhyType = PhyName(connection->PhyType),
                Band = Band(client, guid, connection),
                Channel = Channel(client, guid),
                ReceiveRateMbps = connection->RxRate / 1000.0,
                TransmitRateMbps = connection->TxRate / 1000.0,
            };
        }
        finally
        {
            Wlan.WlanFreeMemory(data);
        }
    }

    private static int? Channel(IntPtr client, Guid* guid)
    {
        if (Wlan.WlanQueryInterface(client, guid, Wlan.OpcodeChannelNumber, IntPtr.Zero, out _, out var data, IntPtr.Zero)
            != Wlan.ErrorSuccess || data == null)
        {
            return null;
        }

        try
        {
            return (int)*(uint*)data;
        }
        finally
        {
            Wlan.WlanFreeMemory(data);
        }
    }

    /// <summary>
    /// The band from the centre frequency of the connected access point, found in the service's
    /// list of networks by its BSSID; null when it is not listed.
    /// </summary>
    private static string? Band(IntPtr client, Guid* guid, Wlan.ConnectionAttributes* connection)
    {
        if (Wlan.WlanGetNetworkBssList(client, guid, &connection->Ssid, connection->BssType,
                connection->SecurityEnabled != 0, IntPtr.Zero, out var list) != Wlan.ErrorSuccess || list == null)
        {
            return null;
        }

        try
        {
            var entries = (Wlan.BssEntry*)((byte*)list + 8);
            for (uint i = 0; i < list->NumberOfItems; i++)
            {
                if (new ReadOnlySpan<byte>(entries[i].Bssid, 6).SequenceEqual(new ReadOnlySpan<byte>(connection->Bssid, 6)))
                {
                    return entries[i].ChCenterFrequency switch
                    {
                        >= 2_400_000 and < 2_500_000 => "2.4 GHz",
                        >= 4_900_000 and < 5_925_000 => "5 GHz",
                        >= 5_925_000 and < 7_125_000 => "6 GHz",
                        _ => null,
                    };
                }
            }
            return null;
        }
        finally
        {
            Wlan.WlanFreeMemory(list);
        }
    }

    /// <summary>DOT11_PHY_TYPE as the standard's name; null when unknown.</summary>
    private static string? PhyName(int phyType) => phyType switch
    {
        1 or 2 or 3 => "802.11",
        4 => "802.11a",
        5 => "802.11b",
        6 => "802.11g",
        7 => "802.11n",
        8 => "802.11ac",
        9 => "802.11ad",
        10 => "802.11ax",
        11 => "802.11be",
        _ => null,
    };
}
