/*
 * Exception that carries an API response code and an HTTP status code for the caller to report.
 */
using System.Net;
using LorviRio.MgmtTool.Api.Enums;

namespace LorviRio.MgmtTool.Api.Exceptions
{
    public class WvApiException : Exception
    {
        /// <summary>
        /// No message is passed to the base class, so Message is the default exception text.
        /// </summary>
        public WvApiException(ApiResponseCode responseCode, HttpStatusCode statusCode)
        {
            ResponseCode = responseCode;

            StatusCode = statusCode;
        }

        public ApiResponseCode ResponseCode { get; }

        public HttpStatusCode StatusCode { get; }
    }
}
