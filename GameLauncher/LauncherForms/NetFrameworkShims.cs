using System.Net.Http;
using System.Threading.Tasks;

namespace GameLauncher
{
    // The .NET 5+ overload RSSManager calls; .NET Framework 4.8 reads the (already buffered) content without a token.
    internal static class NetFrameworkShims
    {
        public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancellationToken)
            => content.ReadAsStringAsync();
    }
}
