// Stand-in for the Unreal asset library's AES key: 64 hex digits, "0x" before them or not; a malformed key throws.
namespace CUE4Parse.Encryption.Aes;

public class FAesKey
{
    public FAesKey(string keyString)
    {
        var hex = keyString.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? keyString[2..] : keyString;
        Key = hex.Length == 64 ? Convert.FromHexString(hex) : throw new FormatException($"not an AES key: {keyString}");
    }

    public byte[] Key { get; }
}
