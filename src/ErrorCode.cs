namespace BrateTor
{
    /// <summary>
    /// Codes that ESCPOSPrinter.Proccess and ZPLPrinter.Proccess return and TcpServer handles.
    /// </summary>
    public enum ErrorCode
    {
        ERR_NONE = 0,
        ERR_IO_HEADER_READ = -1,
        ERR_IO_SSL_CERTIFICATE = 1,
        ERR_SSL_AUTHENTICATION = 2,
        ERR_HOST_CONNECT_WRONG = 100,
        ERR_REQUEST_INVALID_FORMAT = 101,
        ERR_NOT_SUPPORT_RESTAPI = 102,
        ERR_REQUEST_OVERFLOW_PARAM = 103,
        ERR_PORT_OPEN = 200,
        ERR_PORT_CLOSE = 201
    }
}
