// Stand-in for the Ixtetor.Galralin framework: the System extensions that the module calls.
using System.Security.Cryptography;
using System.Text;

namespace System;

public static class GalralinSystemExtensions
{
    public static string ToMd5(this string str)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(str)));
    }

    public static T As<T>(this object obj) where T : class
    {
        return (T)obj;
    }

    public static string JoinAsString<T>(this IEnumerable<T> source, string separator)
    {
        return string.Join(separator, source);
    }
}
