using Xunit;

namespace BrateTor.Tests
{
    public class RequestTests
    {
        [Fact]
        public void GetRequestFindsTheContentLengthAmongCrLfSeparatedHeaders()
        {
            // As Proccess joins them: the request line, then each header line ended by CR LF.
            Request request = Request.GetRequest("POST /aPrintServer/Printer1/print HTTP/1.1" + "Host: 127.0.0.1\r\nContent-Length: 14\r\n");

            Assert.Equal("POST", request.Type);
            Assert.Equal("/aPrintServer/Printer1/print", request.URL);
            Assert.Equal("14", request.ContentLength);
        }
    }
}
