using System.Security.Cryptography;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

/// <summary>
/// Makes a throwaway customer password, so it can be generated rather than typed.
/// </summary>
internal static class ResellerClubPasswords
{
    private const int Length = 15;
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";

    /// <summary>
    /// Builds one and keeps all three character classes in it. The characters a person would misread are left out.
    /// </summary>
    public static string Generate()
    {
        string all = Upper + Lower + Digits;
        char[] chars = new char[Length];
        // The first three slots guarantee one upper-case letter, one lower-case letter and one
        // digit before the rest draw from all classes.
        chars[0] = Pick(Upper);
        chars[1] = Pick(Lower);
        chars[2] = Pick(Digits);
        for (int index = 3; index < Length; index++)
        {
            chars[index] = Pick(all);
        }

        // A Fisher–Yates shuffle moves the guaranteed characters away from fixed positions at the
        // front.
        for (int index = Length - 1; index > 0; index--)
        {
            int other = RandomNumberGenerator.GetInt32(index + 1);
            (chars[index], chars[other]) = (chars[other], chars[index]);
        }

        return new string(chars);
    }

    private static char Pick(string alphabet)
    {
        // The upper bound of GetInt32 is exclusive, so every index of the alphabet is reachable.
        return alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
    }
}
