/*
 * Declares an empty internal class with no members.
 */
namespace PrisaDex.MercuryIps;

internal class IpsActionStates
{
}
