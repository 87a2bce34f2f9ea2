// Stand-in for Anemonis.AspNetCore.RequestDecompression (not served here): the interface the project implements,
// handed on to ASP.NET Core's own request decompression.
using Microsoft.AspNetCore.RequestDecompression;

namespace Anemonis.AspNetCore.RequestDecompression
{
    public interface IDecompressionProvider
    {
        Stream CreateStream(Stream outputStream);

        string EncodingName { get; }
    }

    public static class RequestDecompressionExtensions
    {
        public static IServiceCollection AddRequestDecompression<T>(this IServiceCollection services) where T : IDecompressionProvider, new()
        {
            var provider = new T();
            return services.AddRequestDecompression(o => o.DecompressionProviders[provider.EncodingName] = new DecompressionProvider(provider));
        }

        private class DecompressionProvider : Microsoft.AspNetCore.RequestDecompression.IDecompressionProvider
        {
            private readonly IDecompressionProvider _provider;

            public DecompressionProvider(IDecompressionProvider provider) => _provider = provider;

            public Stream GetDecompressionStream(Stream stream) => _provider.CreateStream(stream);
        }
    }
}
