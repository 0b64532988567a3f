/*
 * Opens a TCP connection under a time limit and sends UTF-8 commands ending in CR LF. A background
 * loop reads the server's bytes, raises MessageReceived for each text line and answers telnet
 * option requests with refusals. ConnectAsync starts that loop and sets stream, so SendAsync needs
 * ConnectAsync to have finished. Disconnect can come from the caller, from Dispose, from
 * cancelling the constructor's token or from the end of the loop. Swapping the client field to
 * null atomically means it closes the socket and raises ConnectionClosed at most once per
 * connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FullmoonStore
{
    public class TelnetClient : IDisposable
    {
        /// <summary>
        /// Telnet command bytes; WILL, WONT, DO and DONT are the contiguous range 251 to 254, which
        /// the reading loop tests as a range.
        /// </summary>
        private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251;

        public event EventHandler ConnectionClosed;
        public event EventHandler<String> MessageReceived;
        public event EventHandler<String> ErrorReceived;

        private readonly TimeSpan connectTimeout;
        private readonly CancellationToken token;
        private TcpClient client = null;
        private NetworkStream stream = null;

        public TelnetClient(TimeSpan connectTimeout, CancellationToken token) {
            this.connectTimeout = connectTimeout;
            this.token = token;
            // Cancelling the token closes the connection, which makes a pending read fail and so
            // ends the reading loop; until ConnectAsync sets client, the call does nothing.
            token.Register(Disconnect);
        }

        public async Task ConnectAsync(String host, int port) {
            var connecting = new TcpClient();
            // The linked source is cancelled by either the caller's token or the timeout, so the
            // connect attempt throws OperationCanceledException on both.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                timeout.CancelAfter(connectTimeout);
                await connecting.ConnectAsync(host, port, timeout.Token);
            }
            stream = connecting.GetStream();
            // client is only set once the connection exists, so a Disconnect during connecting
            // finds nothing to close.
            client = connecting;
            // The reading loop is not awaited; it runs until the connection ends.
            _ = WaitForMessage();
        }

        public async Task SendAsync(String command) {
            byte[] data = Encoding.UTF8.GetBytes(command + "\r\n");
            await stream.WriteAsync(data, 0, data.Length);
        }

        /// <summary>
        /// Reports each line the server sends and refuses every option it asks for, keeping the
        /// negotiation out of the text. Ends when the connection closes, then disconnects.
        /// </summary>
        private async Task WaitForMessage() {
            var line = new MemoryStream();
            byte[] buffer = new byte[1024];
            byte verb = 0;
            try {
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                    for (int i = 0; i < read; i++) {
                        byte b = buffer[i];
                        if (verb == IAC) {
                            // After IAC, only WILL, WONT, DO or DONT is kept as the verb; any
                            // other byte is dropped together with the IAC.
                            verb = b >= WILL && b <= DONT ? b : (byte)0;
                        } else if (verb != 0) {
                            // DO or DONT gets WONT and WILL or WONT gets DONT, so 255 253 1 is
                            // answered with 255 252 1 and 255 251 3 with 255 254 3.
                            await stream.WriteAsync(new byte[] { IAC, verb >= DO ? WONT : DONT, b }, 0, 3);
                            verb = 0;
                        } else if (b == IAC) {
                            verb = IAC;
                        } else if (b == '\n') {
                            // Bytes are gathered before decoding, so a UTF-8 character split
                            // across two reads still decodes whole; a final line without LF is
                            // never raised.
                            MessageReceived?.Invoke(this, Encoding.UTF8.GetString(line.ToArray()));
                            line.SetLength(0);
                        } else if (b != '\r') {
                            line.WriteByte(b);
                        }
                    }
                }
            } catch (Exception e) {
                // A null client means Disconnect already ran, so the error caused by closing the
                // socket is not reported.
                if (client != null) {
                    ErrorReceived?.Invoke(this, e.Message);
                }
            }
            ErrorReceived?.Invoke(this, "WaitForMessage completed: Calling Disconnect");
            // This is what closes the client and raises ConnectionClosed when the server ends the
            // connection.
            Disconnect();
        }

        public void Disconnect() {
            // The token callback, the loop's end and the caller can race here; only the call that
            // gets the non-null client closes it.
            TcpClient closing = Interlocked.Exchange(ref client, null);
            if (closing != null) {
                closing.Close();
                ConnectionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose() {
            Disconnect();
        }
    }
}
