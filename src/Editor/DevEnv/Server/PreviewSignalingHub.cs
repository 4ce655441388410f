/*
 * Relays WebRTC signaling messages (connect, offer, answer, candidate and disconnect) between the
 * WebSocket clients of the preview server. Clients are keyed by their socket's hash code in two
 * maps: one holds the socket and the other the connection ids it has joined. A third map links
 * each connection id to the sockets on its two ends. In private mode, connect calls build the pair
 * and each message goes only to the other end; in public mode, offers and candidates go to every
 * other client and an answer completes the pair. AddClient should run first for a socket, and
 * RemoveClient when it closes.
 */
using System.Collections.Generic;
using WebSocketSharp;
using LitJson;
using System;
using WeChatWASM.WeChatPreview.Editor;
using Debug = UnityEngine.Debug;
using Logger = WeChatWASM.WeChatPreview.Logger;

namespace App
{
    internal class PreviewSignalingHub
    {
        /// <summary>
        /// Only SetPrivateMode changes this; false selects the broadcast behaviour.
        /// </summary>
        bool isPrivateMode = false;
        /// <summary>
        /// Holds every socket known to the hub, keyed by WebSocket.GetHashCode, and serves as the
        /// broadcast list in public mode.
        /// </summary>
        private readonly Dictionary<int, WebSocket> mWebSocketMap = new Dictionary<int, WebSocket>();
        /// <summary>
        /// Uses the same key as mWebSocketMap, and every add or remove touches both maps together,
        /// so a key found in one is present in the other.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> mClientConnectionIds = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// Item1 is the side that connected or offered first and Item2 the side that joined or
        /// answered; Item2 stays null until then.
        /// </summary>
        private readonly Dictionary<string, Tuple<WebSocket, WebSocket>> mConnectionPairs = new Dictionary<string, Tuple<WebSocket, WebSocket>>();
        
        internal void SetPrivateMode(string mode)
        {
            isPrivateMode = mode == "private";
        }

        /// <summary>
        /// Lets Connect and HandleAnswer work for a socket that AddClient never saw, by registering
        /// it in both maps on first use.
        /// </summary>
        private HashSet<string> GetOrCreateClientConnections(WebSocket client)
        {
            int clientId = client.GetHashCode();
            if (mClientConnectionIds.TryGetValue(clientId, out var connections))
                return connections;

            mWebSocketMap.Add(clientId, client);
            mClientConnectionIds.Add(clientId, new HashSet<string>());
            return mClientConnectionIds[clientId];
        }

        internal void AddClient(WebSocket client)
        {
            int clientId = client.GetHashCode();
            // Dictionary.Add throws ArgumentException if this hash is already present, so each
            // socket must be added once.
            mWebSocketMap.Add(clientId, client);
            mClientConnectionIds.Add(clientId, new HashSet<string>());
            Logger.Log($"[WeChat Preview] Add: {clientId.ToString()}client Count: {mWebSocketMap.Count.ToString()}clientId Count: {mClientConnectionIds.Count.ToString()}");
        }

        internal void RemoveClient(WebSocket client)
        {
            int clientId = client.GetHashCode();

            Logger.Log($"[WeChat Preview] Remove: {clientId.ToString()}");
            if (!mWebSocketMap.ContainsKey(clientId)) {
                Debug.LogWarning($"[WeChat Preview] Remove: WebSocket Not found");
                return;
            }
            var connections = mClientConnectionIds[clientId];

            // This set only holds ids the client joined through Connect or HandleAnswer.
            foreach (var connId in connections)
            {
                if (mConnectionPairs.TryGetValue(connId, out var pair))
                {
                    // Picks the opposite end of the pair, so if the client is Item2 the partner is
                    // Item1.
                    var otherSession = pair.Item1 == client ? pair.Item2 : pair.Item1;
                    if (otherSession == null)
                    {
                        Debug.LogWarning($"[WeChat Preview] Remove: Other session not found");
                    }
                    otherSession?.Send(JsonMapper.ToJson(new DisconnectInfo() { type = "disconnect", connectionId = connId }));
                }
                // Removing outside the if does nothing harmful when the id had no pair.
                mConnectionPairs.Remove(connId);
            }

            mWebSocketMap.Remove(clientId);
            mClientConnectionIds.Remove(clientId);
        }

        internal void Connect(WebSocket client, string connectionId)
        {
            try
            {
                Logger.Log($"[WeChat Preview] OnConnect:{connectionId}");
                // In public mode the client is always told it is polite, and no pair is recorded
                // here because HandleOffer records it later.
                bool polite = true;
                if (isPrivateMode)
                {
                    // 检查连接是否已存在
                    if (mConnectionPairs.ContainsKey(connectionId))
                    {
                        var pair = mConnectionPairs[connectionId];
                        // A pair with both ends set is full, so a later connect with the same id
                        // gets an error and is not recorded.
                        if (pair.Item1 != null && pair.Item2 != null)
                        {
                            client.Send(JsonMapper.ToJson(new ErrorInfo() { type = "error", message = $"{connectionId}: This connection id is already used."}));
                            Debug.LogError("[WeChat Preview] OnConnect: This connection id is already used.");
                            return;
                        }
                        else
                        {
                            if (pair.Item1 != null)
                            {
                                // The second client to connect fills Item2 and keeps polite true.
                                mConnectionPairs[connectionId] = Tuple.Create(pair.Item1, client);
                            }
                        }
                    }
                    else
                    {
                        mConnectionPairs[connectionId] = Tuple.Create(client, (WebSocket)null);
                        // The first client for an id becomes Item1 and is told it is impolite. For
                        // example, if A connects with "x" the map holds ("x": A, null) and A gets
                        // polite false. If B then connects with "x", the pair becomes (A, B) and B
                        // gets polite true, and a third client using "x" gets the error.
                        polite = false;
                    }
                }

                var connections = GetOrCreateClientConnections(client);
                // A HashSet ignores a repeated id, so connecting twice does not duplicate the
                // entry.
                connections.Add(connectionId);
                client.Send(JsonMapper.ToJson(new ConnectInfo() { type = "connect", connectionId = connectionId, polite = polite }));
            }
            catch (Exception e)
            {
                Debug.LogError($"[WeChat Preview] OnConnect Error: {e}");
                return;
            }
        }

        internal void Disconnect(WebSocket client, string connectionId)
        {
            int clientId = client.GetHashCode();
            if (mWebSocketMap.ContainsKey(clientId))
            {
                HashSet<string> connections = mClientConnectionIds[clientId];
                connections.Remove(connectionId);
            }

            // The partner, if any, is told this id disconnected, and the requesting client also
            // gets a disconnect below whether or not a pair existed.
            if (mConnectionPairs.TryGetValue(connectionId, out var pair))
            {
                var otherSession = pair.Item1 == client ? pair.Item2 : pair.Item1;
                if (otherSession == null)
                {
                    Debug.LogWarning($"[WeChat Preview] OnDisconnect: Other session not found");
                }
                otherSession?.Send(JsonMapper.ToJson(new DisconnectInfo() { type = "disconnect", connectionId = connectionId }));
            }
            mConnectionPairs.Remove(connectionId);

            client.Send(JsonMapper.ToJson(new DisconnectInfo() { type = "disconnect", connectionId = connectionId }));
        }

        internal void HandleOffer(WebSocket client, Offer offer)
        {
            try
            {
                string connectionId = offer.connectionId;

                // The relayed offer is rebuilt with the server's time in Unix milliseconds; polite
                // starts false and is set true only in private mode.
                var modifiedOffer = new Offer()
                {
                    connectionId = connectionId,
                    sdp = offer.sdp,
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    polite = false
                };
                if (isPrivateMode)
                {
                    // 双端连接
                    if (!mConnectionPairs.TryGetValue(connectionId, out var pair))
                    {
                        Debug.LogWarning($"[WeChat Preview] OnOffer: Connection pair not found");
                        return;
                    }

                    // An offer for an id with no pair, or with only one end filled, is dropped
                    // with a warning rather than sent.
                    var otherSession = pair.Item1 == client ? pair.Item2 : pair.Item1;
                    if (otherSession == null)
                    {
                        Debug.LogWarning($"[WeChat Preview] OnOffer: Other session not found");
                        return;
                    }

                    modifiedOffer.polite = true;
                    otherSession.Send(JsonMapper.ToJson(new OfferInfo()
                    {
                        type = "offer",
                        from = connectionId,
                        to = "",
                        data = modifiedOffer
                    }));
                }
                else
                {
                    int clientId = client.GetHashCode();
                    // In public mode each offer makes the sender Item1 of a fresh half pair and
                    // replaces any earlier pair for the same id. For example, with A, B and C
                    // open, if A offers "x" the map gets ("x": A, null) and both B and C receive
                    // the offer.
                    mConnectionPairs[connectionId] = Tuple.Create(client, (WebSocket)null);
                    Logger.Log($"[WeChat Preview] OnOffer: client Count: {mWebSocketMap.Count.ToString()}");
                    foreach (KeyValuePair<int, WebSocket> kvp in mWebSocketMap)
                    {
                        int otherId = kvp.Key;
                        if (otherId == clientId) continue; // 跳过自己

                        var otherSession = kvp.Value;
                        otherSession.Send(JsonMapper.ToJson(new OfferInfo()
                        {
                            type = "offer",
                            from = connectionId,
                            to = "",
                            data = modifiedOffer
                        }));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[WeChat Preview] OnOffer Error: {e}");
                return;
            }
        }

        internal void HandleAnswer(WebSocket client, Answer answer)
        {
            string connectionId = answer.connectionId;
            // The answering client joins the id here, so RemoveClient can later tell its partner
            // that it left.
            HashSet<string> connections = GetOrCreateClientConnections(client);
            connections.Add(connectionId);
            Logger.Log($"[WeChat Preview] OnAnswer: connectionId {connectionId}" + $"Sdp: {answer.sdp}");
            var modifiedAnswer = new Answer()
            {
                connectionId = connectionId,
                sdp = answer.sdp,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // An answer whose id no offer or connect recorded is dropped with a warning.
            if (!mConnectionPairs.TryGetValue(connectionId, out var pair))
            {
                Debug.LogWarning($"[WeChat Preview] OnAnswer: Connection pair not found");
                return;
            }
            var otherSession = pair.Item1 == client ? pair.Item2 : pair.Item1;
            if (!isPrivateMode)
            {
                // 单端连接
                mConnectionPairs[connectionId] = Tuple.Create(otherSession, client);
            }
            // In both modes the answer goes only to the other end of the pair.
            otherSession.Send(JsonMapper.ToJson(new AnswerInfo()
            {
                type = "answer",
                from = connectionId,
                to = "",
                data = modifiedAnswer
            }));
        }

        internal void HandleCandidate(WebSocket client, Candidate candidate)
        {
            try
            {
                string connectionId = candidate.connectionId;

                Logger.Log($"[WeChat Preview] OnCandidate:  connectionId: {connectionId} " +
                            $"CandidateStr: {candidate.candidate} " +
                            $"SdpMLineIndex: {candidate.sdpMLineIndex.ToString()} " +
                            $"SdpMid: {candidate.sdpMid}");

                // Copies the candidate fields and adds the server's time in Unix milliseconds.
                var modifiedCandidate = new Candidate()
                {
                    connectionId = connectionId,
                    candidate = candidate.candidate,
                    sdpMLineIndex = candidate.sdpMLineIndex,
                    sdpMid = candidate.sdpMid,
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                
                // 双端连接
                if (isPrivateMode)
                {
                    if (!mConnectionPairs.TryGetValue(connectionId, out var pair))
                    {
                        Debug.LogWarning($"[WeChat Preview] OnCandidate: Connection pair not found");
                        return;
                    }

                    var otherSession = pair.Item1 == client ? pair.Item2 : pair.Item1;
                    if (otherSession == null)
                    {
                        Debug.LogWarning($"[WeChat Preview] OnCandidate: Other session not found");
                        return;
                    }

                    otherSession.Send(JsonMapper.ToJson(new CandidateInfo()
                    {
                        type = "candidate",
                        from = connectionId,
                        to = "",
                        data = modifiedCandidate
                    }));
                } // 单端连接
                else
                {
                    int senderId = client.GetHashCode();
                    // In public mode candidates go to every other registered socket, paired or
                    // not, just as offers do.
                    foreach (KeyValuePair<int, WebSocket> kvp in mWebSocketMap)
                    {
                        int otherId = kvp.Key;
                        if (otherId == senderId) continue; // 跳过自己

                        var otherSession = kvp.Value;
                        otherSession.Send(JsonMapper.ToJson(new CandidateInfo()
                        {
                            type = "candidate",
                            from = connectionId,
                            to = "",
                            data = modifiedCandidate
                        }));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[WeChat Preview] OnCandidate Error: {e}");
                return;
            }
        }
    }
}
