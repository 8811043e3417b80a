// A small HTTP host on 127.0.0.1 (a free port) for the platform stand-ins: each POST body is
// handed to a function whose answer is the reply body.
using System;
using System.Net;
using Stubs.Gateways;

namespace Stubs.Platforms
{
    public sealed class LoopbackHttp : LoopbackGateway
    {
        private readonly Func<string, string, string> handle;

        /// <param name="handle">(path, request body) → reply body.</param>
        public LoopbackHttp(Func<string, string, string> handle)
        {
            this.handle = handle;
        }

        protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
        {
            try
            {
                return handle(request.Url.AbsolutePath, body);
            }
            catch (Exception e)
            {
                status = 500;
                return e.Message;
            }
        }
    }
}
