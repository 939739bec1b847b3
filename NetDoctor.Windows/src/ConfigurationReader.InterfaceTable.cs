/*
 * The native half of the adapter list: every row of Windows' interface table, keyed by interface
 * GUID, with the flags, media state and link speeds that the .NET interface list lacks. A table
 * that cannot be read gives an empty dictionary and one limitation note.
 */
using NetDoctor.Windows.Interop;

namespace NetDoctor.Windows;

internal static partial class ConfigurationReader
{
    private static unsafe Dictionary<Guid, IfRow> ReadInterfaces(List<string> limitations)
    {
        var result = new Dictionary<Guid, IfRow>();

        if (IpHelper.GetIfTable2(out var table) != IpHelper.ErrorSuccess || table == null)
        {
            limitations.Add("Windows did not provide its interface table; hardware, connector and media details are missing.");
            return result;
        }

        try
        {
            // Rows follow an 8-byte table header; each row is 1352 bytes.
            var rows = (byte*)table + 8;
            for (uint i = 0; i < table->NumEntries; i++)
            {
                var row = (MibIfRow2*)(rows + i * 1352u);
                var flags = row->InterfaceAndOperStatusFlags;
                // A later row with the same GUID overwrites an earlier one.
                result[row->InterfaceGuid] = new IfRow(
                    row->InterfaceIndex,
                    row->InterfaceGuid,
                    new string(row->Alias),
                    new string(row->Description),
                    row->Type,
                    row->TunnelType,
                    row->PhysicalMediumType,
                    (flags & MibIfRow2.HardwareInterfaceFlag) != 0,
                    (flags & MibIfRow2.FilterInterfaceFlag) != 0,
                    (flags & MibIfRow2.ConnectorPresentFlag) != 0,
                    row->OperStatus,
                    row->MediaConnectState,
                    row->TransmitLinkSpeed,
                    row->ReceiveLinkSpeed,
                    row->Mtu);
            }
        }
        finally
        {
            IpHelper.FreeMibTable(table);
        }

        return result;
    }
}
