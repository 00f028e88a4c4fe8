/*
 * Probes whether a socket's connection is still alive by sending one real byte without blocking,
 * then restores the socket's original blocking mode.
 */
using System.Net.Sockets;

namespace EVVOLOR.Base.Extensions
{
    internal static class SocketExtension
    {
        /// <summary>
        /// Determine whether a socket is still connected.
        /// </summary>
        /// <returns>true if socket is connected</returns>
        public static bool IsConnected(this Socket client)
        {
            bool blockingState = client.Blocking;
            try
            {

                var tmp = new byte[] { 64 };
                client.Blocking = false;
                client.Send(tmp, 1, SocketFlags.None);
                return true;
            }
            catch (SocketException e)
            {
                // WouldBlock means the send buffer is full, not that the peer is gone, so it still
                // counts as connected. Any other socket error counts as disconnected.
                return e.NativeErrorCode.Equals((int)SocketError.WouldBlock);
            }
            finally
            {
                client.Blocking = blockingState;
            }
        }
    }
}
