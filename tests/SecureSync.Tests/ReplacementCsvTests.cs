/*
 * Checks that ReplacementCSV.Decode handles a BOM, quoted fields, and CRLF, LF and lone-CR rows
 * with blank lines, and that Decode and Encode throw SyncException on input that would not round
 * trip.
 */
using System.Text;
using SecureSync.Core;
using Xunit;

namespace SecureSync.Tests;

public class ReplacementCsvTests
{
    private static ReplacementRule[] Decode(string text) => ReplacementCSV.Decode(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void DecodeReadsQuotedFieldsLineEndsAndBlankLines() =>
        Assert.Equal([new("a,b", "say \"hi\""), new("改行", "x\ny"), new("c", "")],
            Decode("\uFEFF置換前,置換後\r\n\"a,b\",\"say \"\"hi\"\"\"\r\n\n改行,\"x\ny\"\rc,\"\""));

    [Fact]
    public void DecodeAndEncodeRefuseWhatWouldNotRoundTrip()
    {
        Assert.Throws<SyncException>(() => Decode("置換前,置換後\n\"open,x"));
        Assert.Throws<SyncException>(() => Decode("置換前,置換後\na,b,c"));
        Assert.Throws<SyncException>(() => Decode("置換前,置換後\n,b"));
        Assert.Throws<SyncException>(() => Decode("置換前,置換後\n\"a\"b,c"));
        Assert.Throws<SyncException>(() => ReplacementCSV.Decode([0xFF, 0xFE, 0x00]));
        Assert.Throws<SyncException>(() => ReplacementCSV.Encode([new("a,b", "c")]));
    }
}
