namespace ObmeRix.WalletVault;

sealed partial class VaultWindow
{
    // True when text is Base58 and decodes to exactly length bytes.
    static bool HasBase58Length(ReadOnlySpan<char> text, int length)
    {
        // Each leading '1' stands for one zero byte.
        var zeros = 0;
        while (zeros < text.Length && text[zeros] == '1') zeros++;
        // The rest, a number in base 58, is kept little-endian in base 256, in no more bytes than digits.
        var number = new byte[text.Length];
        var used = 0;
        foreach (var c in text.Slice(zeros))
        {
            var carry = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz".IndexOf(c);
            if (carry < 0) return false;
            for (var i = 0; i < used; i++)
            {
                carry += number[i] * 58;
                number[i] = (byte)carry;
                carry >>= 8;
            }
            for (; carry > 0; carry >>= 8) number[used++] = (byte)carry;
        }
        return zeros + used == length;
    }
}
