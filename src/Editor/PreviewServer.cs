/*
 * Runs the WebSocket server that serves PreviewSession at the root path. StartServer tries the
 * requested port and moves up one port at a time while the port is in use; it returns the port it
 * ended on, which callers must use instead of the one they asked for. StopServer stops the server
 * and may be called again, or before any start.
 */
using System;
using System.Net.Sockets;
using WebSocketSharp.Server;

namespace App
{
    internal class PreviewServer
    {
        HttpServer _server;
        int _curPort;
        internal PreviewServer(int port)
        {
            _curPort = port;
        }

        internal int StartServer()
        {
            while (true)
            {
                try
                {
                    _server = new HttpServer(_curPort);
                    _server.AddWebSocketService<PreviewSession>("/");
                    _server.Start();
                }
                catch (InvalidOperationException e) when (e.InnerException is SocketException ex)
                {
                    UnityEngine.Debug.LogError($"[WeChat Preview] HttpServer Error:{ex.Message}");
                    // For example, if 8044 is taken the next try is 8045; any other socket error
                    // is rethrown.
                    if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        _curPort++;
                    }
                    else
                    {
                        throw;
                    }
                    continue;
                }
                break;
            }
            return _curPort;
        }

        internal void StopServer()
        {
            if (_server == null) return;

            try
            {
                _server.Stop();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[WeChat Preview] Error stopping server: {ex.Message}");
            }
            finally
            {
                // Cleared even when Stop fails, so a later call returns at once.
                _server = null;
            }
        }
    }
}
