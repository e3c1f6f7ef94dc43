/*
 * Reads the assembly's informational version attribute; Version throws InvalidOperationException
 * instead of returning null when the attribute is absent.
 */
using System.Reflection;

namespace RenvaTro.Contracts;

public static class ProductBuild
{
    public static string Version =>
        typeof(ProductBuild).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? throw new System.InvalidOperationException("产品构建版本不可用。");
}
