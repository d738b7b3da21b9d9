/*
 * Holds client connection settings and builds a SignalR hub connection to the server's "/ws"
 * endpoint, carrying at most one key header picked in the constructor; the connection is built but
 * not started.
 */
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace Bralarel.Client
{
    public partial class ClientConfiguration
    {
        /// <summary>
        /// The null-forgiving default leaves these properties null until a caller assigns them.
        /// </summary>
        public string ServerUrl { get; set; } = default!;
        public string ApiKey { get; set; } = default!;
        public string SessionKey { get; set; } = default!;
    }

    public partial class WebSocketClient
    {
        public HubConnection Connection { get; }

        public WebSocketClient(string serverUrl, string? apiKey = null, string? sessionKey = null)
        {
            // At most one header is sent: when both keys are given, the session key overwrites
            // the API key. With neither key, no header is sent.
            string headerName = string.Empty;
            string headerValue = string.Empty;
            if (apiKey != null)
            {
                headerName = "X-Bralarel-ApiKey";
                headerValue = apiKey;
            }
            if (sessionKey != null)
            {
                headerName = "X-Bralarel-SessionKey";
                headerValue = sessionKey;
            }
            
            Connection = new HubConnectionBuilder()
                .WithUrl(serverUrl + "/ws", connection =>
                {
                    // An empty name marks that no key was passed.
                    if (headerName.Length > 0)
                        connection.Headers.Add(headerName, headerValue);
                })
                .Build();
        }
    }
}
