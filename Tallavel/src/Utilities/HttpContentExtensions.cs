using System.Net.Http;

namespace Tallavel.Utilities
{
    public static class HttpContentExtensions
    {
        /// <summary>
        /// Reads the content as a string and waits for it.
        /// </summary>
        public static string ReadAsStringSync(this HttpContent content)
        {
            return content?.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
