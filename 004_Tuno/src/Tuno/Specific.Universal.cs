/*
 * Defines a contract for handling a socket, and the action codes that Tuno frames carry.
 */
using Velvovio;
using System.Net.Sockets;
namespace Tuno
{
    public interface IWorkerHandler
    {
        void Handle(Socket socket);
    }

    public enum TunoAction
    {
        Unknown,
        Authen,
        Connect,
        Call,
        Report,
    }
}
