namespace BrateTor
{
    public class Request
    {
        public string Type { get; set; }
        public string URL { get; set; }
        public string Host { get; set; }
        public string ContentLength { get; set; }

        private Request(string type, string url, string host, string contentLength)
        {
            this.Type = type;
            this.URL = url;
            this.Host = host;
            this.ContentLength = contentLength;
        }

        public static Request GetRequest(string request)
        {
            if (string.IsNullOrEmpty(request))
            {
                return null;
            }

            // Splits on spaces and line breaks, so that a header's name stands apart from the
            // line before it. Input with no URL after the method gets null, as empty input does.
            string[] tokens = request.Split(' ', '\r', '\n');
            if (tokens.Length < 2)
            {
                return null;
            }

            string type = tokens[0];       // GET, POST
            string url = tokens[1];        // / index.html ...
            // Host is fixed and never read from the request.
            string host = "WebSDK_SERVER";
            string contentLength = "";

            for (int i = 0; i < tokens.Length; i++)
            {
                // Matches only a token exactly equal to "Content-Length:". Without a match,
                // contentLength stays empty, and a match as the last token throws.
                if (tokens[i] == "Content-Length:")
                {
                    contentLength = tokens[i + 1];
                    break;
                }
            }

            return new Request(type, url, host, contentLength);
        }
    }
}
