/*
 * Computes Reed-Solomon check bytes over GF(2^8). The constructor builds a divisor polynomial of
 * the given degree once, GetRemainder divides each message by it, and Multiply supplies the field
 * product for both.
 */
namespace Net.Codecrete.QrCodeGenerator;

/// <summary>
/// Reed-Solomon error correction codeword generator over GF(2^8).
/// </summary>
internal class ReedSolomonGenerator
{
    // Coefficients of the divisor polynomial (product of (x - 2^i)).
    private readonly byte[] _coefficients;

    internal ReedSolomonGenerator(int degree)
    {
        if (degree < 1 || degree > 255)
            throw new System.ArgumentOutOfRangeException(nameof(degree), "Degree out of range");
        _coefficients = new byte[degree];
        // Starts from the constant polynomial 1. The leading x^degree term stays implicit, so it
        // never takes an array slot.
        _coefficients[degree - 1] = 1;

        uint root = 1;
        for (var i = 0; i < degree; i++)
        {
            for (var j = 0; j < _coefficients.Length; j++)
            {
                // Each pass multiplies the polynomial by (x - root), with the roots running
                // through 1, 2, 4, and so on.
                _coefficients[j] = Multiply(_coefficients[j], root);
                if (j + 1 < _coefficients.Length)
                    _coefficients[j] ^= _coefficients[j + 1];
            }
            root = Multiply(root, 0x02);
        }
    }

    internal byte[] GetRemainder(byte[] data)
    {
        Objects.RequireNonNull(data);
        var result = new byte[_coefficients.Length];
        foreach (byte b in data)
        {
            // Long division step: factor is the next byte plus the current leading remainder term,
            // and the shift below multiplies the remainder by x.
            uint factor = (uint)b ^ result[0];
            System.Array.Copy(result, 1, result, 0, result.Length - 1);
            result[^1] = 0;
            for (var i = 0; i < result.Length; i++)
                result[i] ^= Multiply(_coefficients[i], factor);
        }
        return result;
    }

    /// <summary>GF(2^8) multiply with reduction polynomial 0x11D.</summary>
    private static byte Multiply(uint x, uint y)
    {
        const uint R = 0b1_0001_1101;
        uint z = 0;
        for (var i = 7; i >= 0; i--)
        {
            // Doubles z and subtracts 0x11D when bit 8 is set. For example, Multiply(0x80, 2)
            // reaches 0x100 ^ 0x11D = 0x1D.
            z = (z << 1) ^ ((z >> 7) * R);
            z ^= ((y >> i) & 1u) * x;
        }
        return (byte)z;
    }
}
