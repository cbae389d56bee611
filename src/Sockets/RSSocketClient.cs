namespace BelnoRel.Sockets
{
    /// <summary>
    /// 客户端事件
    /// </summary>
    public delegate void RSSocketClient_EventHandler(object sender, System.Net.Sockets.SocketAsyncEventArgs e);
}
