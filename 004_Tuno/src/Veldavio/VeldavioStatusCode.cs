/*
 * Veldavio status codes: None is 0, the others use HTTP-style numbers.
 */
using Velvovio;
using System.Net.Sockets;

namespace Veldavio
{
    public enum VeldavioStatusCode
    {
        None = 0,
        Success = 200,
        BadRequest = 400,
        NotFound = 404,
        ServerError = 500,
    }
}
