/*
 * Plain data classes that Json.NET turns into the JSON request body and fills from the JSON reply
 * of the remote API. Fuse5ApiRequest holds an API key and service calls, and Fuse5ApiResponse
 * mirrors the reply. Property names are lower case so that they match the JSON keys with no extra
 * mapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ElreFen
{
    public class Fuse5ApiAllIdentifier
    {
        /// <summary>
        /// Offset and limit travel as strings; Fuse5ApiRequestData fills them from ints with
        /// ToString.
        /// </summary>
        public string offset { get; set; } 
        public string limit { get; set; }
    }

    public class Fuse5ApiAuthenticate
    {
        public string apikey { get; set; }
    }

    public class Fuse5ApiRequest
    {
        public Fuse5ApiAuthenticate authenticate { get; set; }

        public Fuse5ApiService[] services { get; set; }
    }

    public class Fuse5ApiResponse
    {
        public Authenticate authenticate { get; set; }

        /// <summary>
        /// GetFuse5ApiResponseData accepts a reply only when this holds exactly one entry, matching
        /// the single service sent per request.
        /// </summary>
        public Service[] services { get; set; }

        public class Authenticate
        {
            public string apikey { get; set; }
            /// <summary>
            /// Compared with the exact text "success"; any other value is treated as a failed
            /// login.
            /// </summary>
            public string status { get; set; }
            public Error error { get; set; }
        }

        public class Service
        {
            public Fuse5ApiRequest request { get; set; }
            public Response response { get; set; }
        }

        public class Response
        {
            public bool status { get; set; }
            public object msg { get; set; }
            /// <summary>
            /// Typed as object so any JSON shape fits; the reader turns it into a JToken and
            /// indexes it by "rows" or "total".
            /// </summary>
            public object data { get; set; }
        }

        public class Error
        {
            public string code { get; set; }
            public string message { get; set; }
        }
    }

    public class Fuse5ApiService 
    {
        public string call { get; set; }
        public Fuse5ApiAllIdentifier identifier { get; set; }
    }
}
