using System;
using System.Linq;

namespace Tallavel.Utilities.Api
{
    /// <summary>
    /// Defines endpoint configurations retrieved from the api
    /// </summary>
    public class ApiEndpointConfiguration
    {
        /// <summary>
        /// The type of endpoints
        /// </summary>
        public Enum Type { get; set; }

        /// <summary>
        /// The url of the endpoint to communicate with
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// The type name that the api expects from this type
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// TypeName stays null with this overload.
        /// </summary>
        public ApiEndpointConfiguration(Enum type, string endpoint)
            : this(type, endpoint, null)
        {
        }

        /// <summary>
        /// Type is the key ApiTypeManager registers this under, and Endpoint is appended to its
        /// base url.
        /// </summary>
        public ApiEndpointConfiguration(Enum type, string endpoint, string typename)
        {
            Type = type;
            Endpoint = endpoint;
            TypeName = typename;
        }
    }
}
