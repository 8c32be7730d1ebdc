using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace NorvoRio.Remote.Core.Security;

/// <summary>SRP-6a (SHA-256, RFC 5054 2048-bit group): the technician proves the temporary password without
/// sending it, and the host proves it knew it too.</summary>
public static class SrpAuth
{
    private static readonly BigInteger N = BigInteger.Parse("00" +
        "AC6BDB41324A9A9BF166DE5E1389582FAF72B6651987EE07FC3192943DB56050A37329CBB4A099ED8193E0757767A13DD52312AB4B03310D" +
        "CD7F48A9DA04FD50E8083969EDB767B0CF6095179A163AB3661A05FBD5FAAAE82918A9962F0B93B855F97993EC975EEAA80D740ADBF4FF74" +
        "7359D041D5C33EA71D281E446B14773BCA97B43A23FB801676BD207A436C6481F1D2B9078717461A5B9D32E688F87748544523B524B0D57D" +
        "5EA77A2775D2ECFA032CFBDBF52FB3786160279004E57AE6AF874E7303CE53299CCC041C7BC308D82A5698F3A8D0C38271AE35F8E9DBFBB6" +
        "94B5C803D89F7AE435DE236D525F54759B65E372FCD68EF20FA7111F9E4AFF73", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger G = 2;
    private static readonly BigInteger K = Int(H(Pad(N), Pad(G)));

    /// <summary>The temporary password as both ends compare it: spaces and dashes out, upper case.</summary>
    public static string Normalize(string password) =>
        new string(password.Where(c => c != ' ' && c != '-').ToArray()).ToUpperInvariant();

    /// <summary>The host's end: a fresh salt and ephemeral key for each start.</summary>
    public sealed class Host
    {
        private readonly BigInteger _v, _b = Random(), _bPub;
        public byte[] Salt { get; } = RandomNumberGenerator.GetBytes(16);
        public byte[] B => Pad(_bPub);

        public Host(string user, string password)
        {
            _v = BigInteger.ModPow(G, X(Salt, user, password), N);
            _bPub = (K * _v + BigInteger.ModPow(G, _b, N)) % N;
        }

        /// <summary>The host's proof M2 when the technician's proof is right, else null.</summary>
        public byte[]? Verify(byte[] a, byte[] m1)
        {
            var aPub = Int(a);
            if (aPub % N == 0) return null;
            var u = Int(H(Pad(aPub), B));
            var key = H(Pad(BigInteger.ModPow(aPub * BigInteger.ModPow(_v, u, N) % N, _b, N)));
            var expected = H(Pad(aPub), B, key);
            return CryptographicOperations.FixedTimeEquals(expected, m1) ? H(Pad(aPub), m1, key) : null;
        }
    }

    /// <summary>The technician's end: A, the proof M1 and the M2 the host must answer with.</summary>
    public static (byte[] A, byte[] M1, byte[] M2) Prove(string user, string password, byte[] salt, byte[] b)
    {
        var bPub = Int(b);
        if (bPub % N == 0) throw new CryptographicException("B i pavlefshëm.");
        var a = Random();
        var aPub = Pad(BigInteger.ModPow(G, a, N));
        var u = Int(H(aPub, Pad(bPub)));
        var x = X(salt, user, password);
        var baseS = ((bPub - K * BigInteger.ModPow(G, x, N)) % N + N) % N;
        var key = H(Pad(BigInteger.ModPow(baseS, a + u * x, N)));
        var m1 = H(aPub, Pad(bPub), key);
        return (aPub, m1, H(aPub, m1, key));
    }

    private static BigInteger X(byte[] salt, string user, string password) =>
        Int(H(salt, H(Encoding.UTF8.GetBytes(user + ":" + password))));

    private static BigInteger Random() => Int(RandomNumberGenerator.GetBytes(32));

    private static byte[] H(params byte[][] parts) => SHA256.HashData(parts.SelectMany(p => p).ToArray());

    private static BigInteger Int(byte[] bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

    private static byte[] Pad(BigInteger v)
    {
        var raw = v.ToByteArray(isUnsigned: true, isBigEndian: true);
        var outp = new byte[256];
        raw.CopyTo(outp, 256 - raw.Length);
        return outp;
    }
}
