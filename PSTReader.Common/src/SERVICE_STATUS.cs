using System.Net;

namespace PSTReader.Common
{
    /// <summary>
    /// Answer of the license service: the HTTP status code, or NA when there was no answer.
    /// </summary>
    public enum SERVICE_STATUS
    {
        NA = 0,
        OK = (int)HttpStatusCode.OK,
        Created = (int)HttpStatusCode.Created,
        BadRequest = (int)HttpStatusCode.BadRequest,
        Unauthorized = (int)HttpStatusCode.Unauthorized,
        Forbidden = (int)HttpStatusCode.Forbidden,
        NotFound = (int)HttpStatusCode.NotFound,
        InternalServerError = (int)HttpStatusCode.InternalServerError
    }
}
