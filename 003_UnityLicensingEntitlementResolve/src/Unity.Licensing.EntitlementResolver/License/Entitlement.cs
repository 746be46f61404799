/*
 * Holds one entitlement, with an identifier, a count and optional XML custom data, and compares
 * entitlements by value.
 */
using System;
using System.Xml;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver.License;

/// <summary>
/// One entitlement of an <see cref="IEntitlementGroup"/>. Two entitlements are equal when identifier, count and custom data are.
/// </summary>
[PublicAPI]
public sealed class Entitlement : IEquatable<Entitlement>
{
    public Entitlement(string identifier, int count, XmlElement customData = null)
    {
        Identifier = identifier;
        Count = count;
        CustomData = customData;
    }

    public string Identifier { get; }

    public int Count { get; }

    public XmlElement CustomData { get; }

    public bool Equals(Entitlement other)
    {
        if (other is null)
        {
            return false;
        }

        // CustomData is compared through OuterXml, so two separate elements with the same markup
        // match; null on both sides counts as equal, null on one side does not.
        return Identifier == other.Identifier && Count == other.Count && CustomData?.OuterXml == other.CustomData?.OuterXml;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as Entitlement);
    }

    public override int GetHashCode()
    {
        // Hashes the same three values Equals compares, so equal entitlements get equal hash
        // codes.
        return HashCode.Combine(Identifier, Count, CustomData?.OuterXml);
    }
}
