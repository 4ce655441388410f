/*
 * Serves one WebSocket client of the preview server and turns its JSON messages into calls on a
 * signaling hub that all sessions share. When the socket opens, the session registers it with the
 * hub, subscribes to API-invoke events and sends an init message with the screen orientation and
 * scale factor. When it closes, the session undoes both steps and asks the editor to leave play
 * mode. Incoming messages are routed by their type field, and API invokes raised elsewhere are
 * wrapped and pushed to the client.
 */
using LitJson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using WeChatWASM;
using WeChatWASM.WeChatPreview;
using WeChatWASM.WeChatPreview.Editor;
using WebSocketSharp.Server;
using WebSocketSharp;
using Debug = UnityEngine.Debug;
using Logger = WeChatWASM.WeChatPreview.Logger;


namespace App
{
    internal class PreviewSession : WebSocketSharp.Server.WebSocketBehavior
    {
        /// <summary>
        /// The first session creates this hub and every later session reuses it, so all clients'
        /// connections live in one set of maps.
        /// </summary>
        private static PreviewSignalingHub handler;

        public PreviewSession()
        {
            if (handler == null) 
            {
                // Any mode string other than "private" selects public mode, in which the hub
                // relays offers and candidates to all other clients rather than to a fixed pair.
                handler = new PreviewSignalingHub();
                // 同时只能是一种服务器
                handler.SetPrivateMode("public");
            }
        }
        protected override void OnOpen()
        {
            base.OnOpen();
            Logger.LogWarning($"[Wechat Preview] WebSocket OnOpen, ID: {ID}");
            // Registering here, before any message arrives, lets AddClient be the first to record
            // this socket, so later lookups by Connect or HandleAnswer find it.
            handler.AddClient(Context.WebSocket);
            // Each open session adds its own listener, so one API invoke is sent to every
            // connected client, and OnClose must remove this same delegate.
            WXEventCenter.AddListener<string>(WXEvent.OnAPIInvoke, OnAPIInvokeEvent);
            // 发送初始化消息
            string initInfoStr = "";
            try
            {
                var initInfo = new InitInfo()
                {
                    type = "init",
                    orientation = PreviewEditor.PreviewSettings.orientation == Orientation.Portrait ? "portrait" : "landscape",
                    scaleFactor = PreviewEditor.PreviewSettings.ScaleFactor
                };
                initInfoStr = JsonConvert.SerializeObject(initInfo);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(e);
            }

            // If building or serializing the init info fails, initInfoStr stays empty and the
            // empty string is still sent.
            SendMessages(initInfoStr);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            Logger.LogWarning($"[Wechat Preview] WebSocket OnClose, ID: {ID}");
            // The hub sends a disconnect to the partner of each of this socket's connection ids
            // before it forgets the socket.
            handler.RemoveClient(Context.WebSocket);
            WXEventCenter.RemoveListener<string>(WXEvent.OnAPIInvoke, OnAPIInvokeEvent);
            try
            {
                UnityEngine.Debug.LogWarning("[Wechat Preview] 连接已断开！");
                // Any closing client stops play mode, even while other clients stay connected, and
                // a failure here is only logged.
                PreviewEditor.RequestPlayModeChange(false);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[Wechat Preview] OnClose ChangePlayMode Error: " + ex.Message);
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            base.OnMessage(e);
            Logger.Log($"[Wechat Preview] WebSocket {ID} OnMessage: {e.Data}");
            if (handler == null)
            {
                Debug.LogError("[WeChat Preview] WebSocketHandler is null.");
                return;
            }
            // The body is expected to be a JSON object such as {"type":"offer","data":{...}}; a
            // body of null yields a null dictionary and the message is dropped.
            var message = JsonConvert.DeserializeObject<Dictionary<string, object>>(e.Data);
            if (message == null)
            {
                UnityEngine.Debug.LogWarning("[WeChat Preview] Message is null.");
                return;
            }
            try
            {
                // A missing type key throws KeyNotFoundException, which the catch below logs.
                string type = message["type"].ToString();
                string connectionId = "";
                string data = "";

                if (message.TryGetValue("connectionId", out var connIdValue))
                {
                    connectionId = connIdValue.ToString();
                }
                if (message.TryGetValue("data", out var dataValue))
                {
                    // Json.NET returns nested objects as JToken values, so ToString gives their
                    // JSON text, which the cases below parse again.
                    data = dataValue.ToString();
                }

                Logger.Log($"[WeChat Preview] OnMessage Type: {type}");

                switch (type)
                {
                    case "connect":
                        // connect and disconnect read the id from the top-level connectionId
                        // field, while offer, answer and candidate read it from inside data.
                        handler.Connect(Context.WebSocket, connectionId);
                        break;
                    case "disconnect":
                        handler.Disconnect(Context.WebSocket, connectionId);
                        break;
                    case "offer":
                        {
                            handler.HandleOffer(Context.WebSocket, JsonMapper.ToObject<Offer>(data));
                            break;
                        }
                    case "answer":
                        {
                            handler.HandleAnswer(Context.WebSocket, JsonMapper.ToObject<Answer>(data));
                            break;
                        }
                    case "candidate":
                        {
                            handler.HandleCandidate(Context.WebSocket, JsonConvert.DeserializeObject<Candidate>(data));
                            break;
                        }
                    case "initResponse":
                        {
                            var initResponse = JsonMapper.ToObject<InitResponse>(data);
                            // Init and API responses bypass the hub and reach listeners through
                            // the event center.
                            WXEventCenter.Broadcast(WXEvent.InitCommandCallback, initResponse);
                            break;
                        }
                    case "apiResponse":
                        {
                            WXEventCenter.Broadcast(WXEvent.ExecuteCommandCallback, data);
                            break;
                        }
                    default:
                        {
                            UnityEngine.Debug.LogError("[WeChat Preview] OnMessage Unknown message type: " + type);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[WeChat Preview] Exception in OnMessage: {ex.Message}, Data: {e.Data}");
            }
        }
        void SendMessages(string message)
        {
            // Send errors are logged and not rethrown, so callers such as the API-invoke listener
            // keep running.
            if (Context == null || Context.WebSocket == null)
            {
                UnityEngine.Debug.LogError("[WeChat Preview] Context or WebSocket is null.");
                return;
            }
            try
            {
                Logger.Log($"[WeChat Preview] Sending message: {message}");
                Context.WebSocket.Send(message);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[WeChat Preview] Failed to send message: " + ex.Message);
            }
        }

        private void OnAPIInvokeEvent(string arg)
        {
            Logger.Log("OnAPIInvokeEvent: " + arg);
            // The raw argument becomes the data field of an api message.
            var str = JsonMapper.ToJson(new APIInvokeInfo()
            {
                type = "api",
                data = arg
            });
            SendMessages(str);
        }
    }
}
