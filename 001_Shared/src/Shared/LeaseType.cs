/*
 * Names the two kinds of lease: floating and borrow.
 */
namespace Unity.Licensing.Server.Shared;

public enum LeaseType
{
   Floating,
   Borrow
}
