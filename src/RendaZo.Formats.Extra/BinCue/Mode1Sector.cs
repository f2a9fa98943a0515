using System.Buffers.Binary;

namespace RendaZo.Formats.BinCue;

/// <summary>
/// Builds raw 2352-byte MODE1 sectors as ECMA-130 lays them out: sync, MSF header, mode byte,
/// 2048 user bytes, EDC, eight zero bytes, then the P and Q Reed–Solomon parity (ECC).
/// </summary>
internal static class Mode1Sector
{
    public const int Size = 2352;
    public const int UserSize = 2048;

    /// <summary>Reflected form of the EDC polynomial (x^16+x^15+x^2+1)(x^16+x^2+x+1).</summary>
    private const uint EdcPolynomial = 0xD8018001;

    private static readonly uint[] EdcTable = new uint[256];

    /// <summary>Multiplication by α in GF(2^8) with the field polynomial x^8+x^4+x^3+x^2+1.</summary>
    private static readonly byte[] MulAlpha = new byte[256];

    /// <summary>Division by α+1, which turns the two parity-check sums into the first parity byte.</summary>
    private static readonly byte[] DivAlphaPlus1 = new byte[256];

    static Mode1Sector()
    {
        for (var i = 0; i < 256; i++)
        {
            var edc = (uint)i;
            for (var bit = 0; bit < 8; bit++)
                edc = (edc >> 1) ^ ((edc & 1) != 0 ? EdcPolynomial : 0);
            EdcTable[i] = edc;

            MulAlpha[i] = (byte)((i << 1) ^ ((i & 0x80) != 0 ? 0x11D : 0));
            DivAlphaPlus1[i ^ MulAlpha[i]] = (byte)i;
        }
    }

    /// <summary>Writes the sector at <paramref name="lba"/> holding <paramref name="user"/> into <paramref name="sector"/>.</summary>
    public static void Encode(long lba, ReadOnlySpan<byte> user, Span<byte> sector)
    {
        sector[0] = 0;
        sector[1..11].Fill(0xFF);
        sector[11] = 0;
        // The header address counts the 2-second lead-in gap before LBA 0 (150 frames of 1/75 s).
        var frames = lba + 150;
        sector[12] = Bcd(frames / 75 / 60);
        sector[13] = Bcd(frames / 75 % 60);
        sector[14] = Bcd(frames % 75);
        sector[15] = 1;
        user.CopyTo(sector[16..(16 + UserSize)]);

        BinaryPrimitives.WriteUInt32LittleEndian(sector[2064..], Edc(sector[..2064]));
        sector[2068..2076].Clear();

        // Parity covers header onwards as 16-bit words split into two byte planes: P over 43
        // columns of 24 words, then Q over 26 diagonals of 43 words that include the P parity.
        var area = sector[12..];
        Parity(area, vectors: 43, length: 24, firstStep: 1, step: 43, parityWord: 1032);
        Parity(area, vectors: 26, length: 43, firstStep: 43, step: 44, parityWord: 1118);
    }

    private static uint Edc(ReadOnlySpan<byte> data)
    {
        uint edc = 0;
        foreach (var value in data)
            edc = (edc >> 8) ^ EdcTable[(edc ^ value) & 0xFF];
        return edc;
    }

    /// <summary>
    /// Appends two parity words to each vector so that Σv = 0 and Σα^(n+1-i)·v(i) = 0; the
    /// second parity word of vector k lies <paramref name="vectors"/> words after the first.
    /// </summary>
    private static void Parity(Span<byte> area, int vectors, int length, int firstStep, int step, int parityWord)
    {
        // Q diagonals wrap round the 1118 words of header, data, EDC, zeros and P parity.
        const int wrap = 1118;
        for (var vector = 0; vector < vectors; vector++)
        {
            for (var plane = 0; plane < 2; plane++)
            {
                int sum = 0, weighted = 0, word = vector * firstStep;
                for (var i = 0; i < length; i++)
                {
                    var value = area[word * 2 + plane];
                    sum ^= value;
                    weighted = MulAlpha[weighted ^ value];
                    word = (word + step) % wrap;
                }
                var first = DivAlphaPlus1[MulAlpha[weighted] ^ sum];
                area[(parityWord + vector) * 2 + plane] = first;
                area[(parityWord + vectors + vector) * 2 + plane] = (byte)(first ^ sum);
            }
        }
    }

    private static byte Bcd(long value) => (byte)(value / 10 * 16 + value % 10);
}
