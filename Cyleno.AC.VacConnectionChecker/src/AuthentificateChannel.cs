/*
 * Holds one TCP connection to a fixed host and port. Start opens a new client, Stop closes it and
 * forgets it, and IsRunning is true only while a client exists and is connected.
 */
using System.Net.Sockets;

namespace Cyleno.SPP.Utilities.Agent.ChannelCustomization
{
    public class AuthentificateChannel
    {
        private readonly string _hostName;
        private readonly int _port;
        private TcpClient _client;

        public AuthentificateChannel(string hostName, int port)
        {
            _hostName = hostName;
            _port = port;
        }

        public bool IsRunning
        {
            get { return _client != null && _client.Connected; }
        }

        public void Start()
        {
            _client = new TcpClient();
            // Connect blocks until it connects and throws on failure, leaving an unconnected
            // client, so IsRunning stays false.
            _client.Connect(_hostName, _port);
        }

        public void Stop()
        {
            _client?.Close();
            _client = null;
        }
    }
}
