// Stand-in for the managed ClientWebSocket package, which is not served here: the members that
// YandexSocket.cs calls, handed on to System.Net.WebSockets.ClientWebSocket.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets.Managed
{
    public sealed class ClientWebSocketOptions
    {
        private readonly System.Net.WebSockets.ClientWebSocketOptions _inner;

        internal ClientWebSocketOptions(System.Net.WebSockets.ClientWebSocketOptions inner) => _inner = inner;

        public TimeSpan KeepAliveInterval
        {
            get => _inner.KeepAliveInterval;
            set => _inner.KeepAliveInterval = value;
        }

        public void SetRequestHeader(string headerName, string headerValue) => _inner.SetRequestHeader(headerName, headerValue);

        public void SetBuffer(int receiveBufferSize, int sendBufferSize) => _inner.SetBuffer(receiveBufferSize, sendBufferSize);
    }

    public sealed class ClientWebSocket : WebSocket
    {
        private readonly System.Net.WebSockets.ClientWebSocket _inner = new System.Net.WebSockets.ClientWebSocket();

        public ClientWebSocket() => Options = new ClientWebSocketOptions(_inner.Options);

        public ClientWebSocketOptions Options { get; }

        public override WebSocketCloseStatus? CloseStatus => _inner.CloseStatus;
        public override string CloseStatusDescription => _inner.CloseStatusDescription;
        public override WebSocketState State => _inner.State;
        public override string SubProtocol => _inner.SubProtocol;

        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) => _inner.ConnectAsync(uri, cancellationToken);

        public override void Abort() => _inner.Abort();

        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) =>
            _inner.CloseAsync(closeStatus, statusDescription, cancellationToken);

        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) =>
            _inner.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

        public override void Dispose() => _inner.Dispose();

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) =>
            _inner.ReceiveAsync(buffer, cancellationToken);

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
            _inner.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
    }
}
