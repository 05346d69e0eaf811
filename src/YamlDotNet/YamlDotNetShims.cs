/*
 * Helpers used by the YamlDotNet code in this assembly: a culture that sends format lookups to
 * another provider, char overloads of Contains, StartsWith and EndsWith, and a reflection property
 * read.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace YamlDotNet;

/// <summary>
/// Keeps the base culture's name, but every GetFormat call goes to the wrapped provider.
/// </summary>
internal sealed class CultureInfoAdapter : CultureInfo
{
    private readonly IFormatProvider provider;

    public CultureInfoAdapter(CultureInfo baseCulture, IFormatProvider provider)
        : base(baseCulture.Name)
    {
        this.provider = provider;
    }

    public override object GetFormat(Type formatType)
    {
        return provider.GetFormat(formatType);
    }
}

internal static class Polyfills
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool Contains(this string source, char c)
    {
        return source.IndexOf(c) != -1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool EndsWith(this string source, char c)
    {
        // An empty string returns false instead of being indexed.
        return source.Length > 0 && source[source.Length - 1] == c;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool StartsWith(this string source, char c)
    {
        return source.Length > 0 && source[0] == c;
    }
}

internal static class PropertyInfoExtensions
{
    public static object ReadValue(this PropertyInfo property, object target)
    {
        // Passes null index arguments, so this suits only non-indexed properties.
        return property.GetValue(target, null);
    }
}
