/*
 * Builds a one-question DNS query and checks a server's reply against it. BuildQuery and
 * TryParseResponse both use SplitName, so a name is checked and split the same way going out and
 * coming back. The caller must pass the same id, name and type to both. TryParseResponse reads the
 * header, the question and the answer records with one cursor, and TryReadName steps over each
 * name, compressed or not. The resulting DnsResponse turns the RCODE and the answer count into a
 * DnsOutcome.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Net;

/// <summary>What one DNS server said back about one question.</summary>
/// <remarks>
///     <para>
///         <c>Answers</c> is deliberately tolerant: a truncated response still reports what it could decode, because
///         the distinction that matters belongs to the <c>ResponseCode</c>, not to a parsing convention on our side.
///     </para>
/// </remarks>
public sealed record DnsResponse(int ResponseCode, bool Truncated, IReadOnlyList<IPAddress> Answers)
{
    /// <summary>What the response says about the name, in the vocabulary the rest of the diagnosis uses.</summary>
    public DnsOutcome Outcome => ResponseCode switch
    {
        0 => Answers.Count > 0 ? DnsOutcome.Answered : DnsOutcome.NoRecords,
        2 => DnsOutcome.ServerFailure,
        3 => DnsOutcome.NameNotFound,
        5 => DnsOutcome.Refused,

        _ => DnsOutcome.Error
    };
}

/// <summary>
///     The sliver of RFC 1035 the probe needs: one question out, and from the response the RCODE and the A/AAAA
///     records — including reading record names back, since servers compress the answer name to a pointer and a parser
///     that skipped names would miss most real answers.
/// </summary>
public static class DnsMessage
{
    private const int HeaderLength = 12;
    /// <summary>
    /// This is the longest name accepted as text once trailing dots are gone; TryReadName caps the
    /// wire form at 255 bytes on its own.
    /// </summary>
    private const int MaximumNameLength = 253;
    private const int MaximumLabelLength = 63;
    private const ushort ClassInternet = 1;

    /// <summary>The wire code point for an address-record type.</summary>
    public static ushort TypeCode(DnsRecordType type) =>
        type is DnsRecordType.A ? (ushort)1 : (ushort)28;

    /// <summary>
    ///     An ordinary recursive query for one name: <c>RD</c> asks the resolver to chase the authoritative server
    ///     for us.
    /// </summary>
    public static byte[] BuildQuery(ushort id, string name, DnsRecordType type)
    {
        // SplitName throws ArgumentException for an empty, overlong or non-ASCII name, so no bytes
        // are ever built for one.
        var labels = SplitName(name);
        // The size is the header, one length byte plus the characters per label, the closing zero
        // byte, then type and class. For "example.com" that is 12 + 1 + (8 + 4) + 4 = 29 bytes.
        var message = new byte[HeaderLength + 1 + labels.Sum(label => label.Length + 1) + 4];
        var span = message.AsSpan();

        BinaryPrimitives.WriteUInt16BigEndian(span, id);
        BinaryPrimitives.WriteUInt16BigEndian(span[2..], 0x0100); // RD
        BinaryPrimitives.WriteUInt16BigEndian(span[4..], 1); // QDCOUNT

        var cursor = HeaderLength;
        foreach (var label in labels)
        {
            message[cursor++] = (byte)label.Length;
            foreach (var character in label)
            {
                // SplitName lets through only ASCII letters, digits, '-' and '_', so narrowing
                // each char to a byte loses nothing.
                message[cursor++] = (byte)character;
            }
        }

        message[cursor++] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(span[cursor..], TypeCode(type));
        BinaryPrimitives.WriteUInt16BigEndian(span[(cursor + 2)..], ClassInternet);
        return message;
    }

    /// <summary>
    ///     Reads a response, or <see langword="null" /> when the bytes are not a plausible answer to this question:
    ///     wrong transaction id, not a response, or a question that is not the one asked. An answer that cannot be
    ///     trusted is reported as no answer rather than as a guess.
    /// </summary>
    public static DnsResponse TryParseResponse(
        ReadOnlySpan<byte> message,
        ushort id,
        string name,
        DnsRecordType type)
    {
        // Bytes that are too short for a header, or that carry a different transaction id, belong
        // to some other exchange.
        if (message.Length < HeaderLength || BinaryPrimitives.ReadUInt16BigEndian(message) != id)
        {
            return null;
        }

        var flags = BinaryPrimitives.ReadUInt16BigEndian(message[2..]);
        // Bit 15 marks a response. Bits 11 to 14 hold the opcode, which must be 0, the standard
        // query that BuildQuery sends.
        if ((flags & 0x8000) == 0 || (flags >> 11 & 0xF) != 0)
        {
            return null; // not a response, or an opcode this probe never sends
        }

        var questions = BinaryPrimitives.ReadUInt16BigEndian(message[4..]);
        var answers = BinaryPrimitives.ReadUInt16BigEndian(message[6..]);
        // TC (bit 9) decides below whether a cut-off answer section still gives a result. The
        // RCODE is the low four bits.
        var truncated = (flags & 0x0200) != 0;
        var responseCode = flags & 0xF;

        if (questions != 1)
        {
            return null;
        }

        var cursor = HeaderLength;
        // The echoed name is compared label by label, ignoring case, with the name split as in the
        // query. A name that SplitName rejects throws here rather than returning null. The four
        // bytes after the name must repeat the type and class IN.
        if (!TryReadName(message, ref cursor, out var questionName)
            || !questionName.SequenceEqual(SplitName(name), StringComparer.OrdinalIgnoreCase)
            || cursor + 4 > message.Length
            || BinaryPrimitives.ReadUInt16BigEndian(message[cursor..]) != TypeCode(type)
            || BinaryPrimitives.ReadUInt16BigEndian(message[(cursor + 2)..]) != ClassInternet)
        {
            return null;
        }

        cursor += 4;
        var found = new List<IPAddress>();
        var wanted = TypeCode(type);
        // Only records of the asked type whose data is exactly one address long are kept: 4 bytes
        // for A, 16 for AAAA.
        var addressLength = type is DnsRecordType.A ? 4 : 16;

        for (var i = 0; i < answers; i++)
        {
            // The owner name is skipped unread. Ten fixed bytes must follow it: type, class, a
            // four-byte TTL and the data length.
            if (!TryReadName(message, ref cursor, out _) || cursor + 10 > message.Length)
            {
                // A truncated UDP answer is expected: everything before the cut is still worth reporting.
                return truncated ? new DnsResponse(responseCode, truncated, found) : null;
            }

            var recordType = BinaryPrimitives.ReadUInt16BigEndian(message[cursor..]);
            var recordClass = BinaryPrimitives.ReadUInt16BigEndian(message[(cursor + 2)..]);
            var recordLength = BinaryPrimitives.ReadUInt16BigEndian(message[(cursor + 8)..]);
            cursor += 10;
            // Data that runs past the end stops the walk like a cut-off name: partial results if
            // TC is set, otherwise null.
            if (cursor + recordLength > message.Length)
            {
                return truncated ? new DnsResponse(responseCode, truncated, found) : null;
            }

            // Other records, such as a CNAME ahead of the address, are stepped over by their data
            // length without being decoded.
            if (recordType == wanted && recordClass == ClassInternet && recordLength == addressLength)
            {
                found.Add(new IPAddress(message.Slice(cursor, recordLength)));
            }

            cursor += recordLength;
        }

        return new DnsResponse(responseCode, truncated, found);
    }

    private static string[] SplitName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var trimmed = name.TrimEnd('.');
        if (trimmed.Length is > MaximumNameLength or 0)
        {
            throw new ArgumentException("The name is empty or too long.", nameof(name));
        }

        var labels = trimmed.Split('.');
        foreach (var label in labels)
        {
            // Each label must be 1 to 63 characters long. An empty label, as in "a..b", fails the
            // same test.
            if (label.Length is > MaximumLabelLength or 0
                || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            {
                throw new ArgumentException("The name is not a plain ASCII host name.", nameof(name));
            }
        }

        return labels;
    }

    /// <summary>
    ///     Reads a possibly-compressed name at <paramref name="offset" />, leaving <paramref name="offset" /> just past
    ///     it where it ends in place. Pointer loops are cut off rather than followed forever.
    /// </summary>
    private static bool TryReadName(ReadOnlySpan<byte> message, ref int offset,
        [NotNullWhen(true)] out List<string> result)
    {
        var labels = new List<string>();
        // A separate cursor follows the pointers. The caller's offset changes only on success and
        // stays put whenever the method returns false.
        var cursor = offset;
        var jumps = 0;
        int? resumeAt = null;
        var wireLength = 0;
        result = null;

        while (true)
        {
            if (cursor >= message.Length)
            {
                return false;
            }

            var length = message[cursor];
            if (length == 0)
            {
                cursor++;
                break;
            }

            // When the top two bits are set, this is a two-byte pointer whose low 14 bits give an
            // offset from the start of the message. For example, C0 0C points to 12, the first
            // name after the header. More than 32 jumps is treated as a loop.
            if ((length & 0xC0) == 0xC0)
            {
                if (cursor + 1 >= message.Length || ++jumps > 32)
                {
                    return false;
                }

                var pointer = ((length & 0x3F) << 8) | message[cursor + 1];
                resumeAt ??= cursor + 2;
                if (pointer >= message.Length)
                {
                    return false;
                }

                cursor = pointer;
                continue;
            }

            // The patterns 01 and 10 in the top bits are rejected, and so is a label whose bytes
            // run past the end.
            if ((length & 0xC0) != 0 || cursor + 1 + length > message.Length)
            {
                return false;
            }

            wireLength += length + 1;
            if (wireLength > 255)
            {
                return false;
            }

            labels.Add(Encoding.ASCII.GetString(message.Slice(cursor + 1, length)));
            cursor += 1 + length;
        }

        // The offset ends after the first pointer when the name was compressed, and after the zero
        // byte otherwise.
        offset = resumeAt ?? cursor;
        result = labels;
        return true;
    }
}
