// Replacement for Jotunn's Extensions namespace: a plugin imports it without calling a member of it.
namespace Jotunn.Extensions
{
    internal static class Namespace { }
}
