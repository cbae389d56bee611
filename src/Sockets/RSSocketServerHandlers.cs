/*
 * Declares delegates for socket server errors and per-connection events carrying a user token.
 */
namespace BelnoRel.Sockets
{
    public delegate void RSSocketServer_ExceptionHandler(object sender, string errorMsg);

    public delegate void RSSocketServer_EventHandler(object sender, RSUserToken token, System.Net.Sockets.SocketAsyncEventArgs e);
}
