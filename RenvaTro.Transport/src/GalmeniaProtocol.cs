/*
 * Client identity sent with every request to Galmenia's cloud services (account and planning):
 * the product and its build, never a credential.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Transport;

public static class GalmeniaProtocol
{
    public static void Identify(HttpRequestMessage request)
        => request.Headers.TryAddWithoutValidation("X-Galmenia-Client", "RenvaTro/" + ProductBuild.Version.Split('+')[0]);
}
