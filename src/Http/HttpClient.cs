/*
 * Talks to a game server over HTTP through Unity's WWW, and keeps a connection status, a client
 * unique id and a session id issued by the server. Open moves the status from Initial to
 * Connecting and sends a connect request. That request retries with a growing delay until a reply
 * carries a nonzero session and the same unique id, or until Close turns the status into
 * Disconnecting. Once the status is Connected, each request method packs its arguments into a
 * binary form field, adds uniqueId and sessionId to the URL, and runs the static Send coroutine on
 * the proxy client. Apart from DebugOperationResultCallback, each callback that decodes a reply
 * first reads an Int64 into _sessionId, so each answer supplies the session id the next request
 * sends. The retry delay and the URL counter are static, so every instance shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using DataModel;
using DataModel.DataSpace;
using DataModel.Purchases;
using DataModel.Validations;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Http
{
    public sealed class HttpClient : IHttpClient
    {
        /// <summary>
        /// Raised from the Status setter only when the value actually changes, with the new status
        /// as argument; handlers run synchronously inside the assignment that changed it.
        /// </summary>
        public event Action<ClientStatus> StatusChangedEvent;

        #region Fields

        /// <summary>
        /// Upper bound, in seconds, for the back-off that IncreaseDelay doubles; Send hands the
        /// current delay to WaitForSeconds.
        /// </summary>
        private const float DelayMax = 20f;
        /// <summary>
        /// Twenty-second window that CheckTimeout measures while Send polls a pending request.
        /// </summary>
        private static readonly TimeSpan _timeOut = new TimeSpan(0, 0, 0, 20);
        /// <summary>
        /// Supplies GameServerUrl and runs every Send coroutine through StartCoroutine; TryConnect
        /// returns without sending when this is null.
        /// </summary>
        private readonly ProxyClient _proxyClient;
        /// <summary>
        /// Told through OnConnectionAcceptError when a connect reply cannot be parsed or carries a
        /// zero session or a different unique id.
        /// </summary>
        private readonly IConnectionAcceptor _connectionAcceptor;

        /// <summary>
        /// Written only through the Status setter, so that every change raises StatusChangedEvent.
        /// </summary>
        private ClientStatus _status;
        /// <summary>
        /// Sent as uniqueId in every URL, and compared with the id that the server echoes in the
        /// connect reply.
        /// </summary>
        private string _uniqueId;
        /// <summary>
        /// Shared by all instances and incremented atomically in Send, so that each URL gets its
        /// own &amp;i= suffix.
        /// </summary>
        private static long _index;
        private bool _active;
        /// <summary>
        /// Session id from the latest reply. It stays zero until the first reply arrives, and each
        /// later request sends it back as sessionId.
        /// </summary>
        private long _sessionId;
        /// <summary>
        /// Static, so all instances share one back-off. IncreaseDelay grows it, several success
        /// callbacks reset it to zero, and Send waits this many seconds before each request.
        /// </summary>
        private static float _delay;
        #endregion

        public HttpClient(ProxyClient proxyClient, IConnectionAcceptor connectionAcceptor)
        {
            _proxyClient = proxyClient;
            _connectionAcceptor = connectionAcceptor;
        }

        /// <summary>
        /// Replaces the id used in later URLs without reconnecting or changing the status. A
        /// connect reply still in flight is then checked against the new id, because
        /// OnConnectResponce compares with _uniqueId when the reply arrives.
        /// </summary>
        public void ChangeUniqueID(string id)
        {
            _uniqueId = id;
        }

        public ClientStatus Status
        {
            get { return _status; }
            // Assigning the current value returns before the event fires, so handlers see only
            // real transitions, such as Connecting to Connected, and never Connected to Connected.
            private set
            {
                if (value == _status)
                {
                    return;
                }

                _status = value;

                // Copied to a local so that a handler removed between the null check and the call
                // cannot cause a null invocation.
                var handler = StatusChangedEvent;
                if (handler != null)
                {
                    handler(value);
                }
            }
        }

        /// <summary>
        /// Allowed only from Initial, and no code path sets the status back to Initial, so Open can
        /// succeed at most once per instance; any other status throws.
        /// </summary>
        public void Open(string uniqueId)
        {
            if (Status != ClientStatus.Initial)
            {
                throw new InvalidOperationException("Connection status:" + Status);
            }

            _uniqueId = uniqueId;
            // Connecting must be set before TryConnect, which throws on any status other than
            // Connecting or Disconnecting.
            Status = ClientStatus.Connecting;
            TryConnect();
        }

        /// <summary>
        /// Only marks the status and does not cancel requests already in flight. From Connected, it
        /// makes every later status-checking request report Disconnected. While connecting, the
        /// next retry in TryConnect or the connect reply turns Disconnecting into Disconnected.
        /// </summary>
        public void Close()
        {
            if (Status == ClientStatus.Initial || Status == ClientStatus.Disconnecting)
            {
                return;
            }

            Status = ClientStatus.Disconnecting;
        }

        /// <summary>
        /// The body is the map id as one byte followed by the Int64 Ticks of clientDateTime;
        /// OnStandartRaceTop parses the reply.
        /// </summary>
        public void RefreshStandartRaceTop(MapId mapId, DateTime clientDateTime, Callback<WeeklyLeaderBoard> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer =>
                                                    {
                                                        writer.Write((byte)mapId);
                                                        writer.Write(clientDateTime.Ticks);
                                                    });

                // Each request sends its whole body as a single binary form field named data.
                form.AddBinaryData("data", data);

                // GameServerUrl is prefixed as it is; with uniqueId u1 and session 42 this gives
                // GameServerUrl + "leaders?&uniqueId=u1&sessionId=42", and Send then appends "&i="
                // and a counter.
                string uri = string.Format("{0}leaders?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                // The lambda captures the caller's typed callback, so Send, which only passes the
                // WWW, can still reach the matching parser.
                IEnumerator send = Send(uri, form, www => OnStandartRaceTop(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                // Answered synchronously, before this method returns, with the name of
                // PurchaseResult.Disconnected as the error text.
                callback(new Result<WeeklyLeaderBoard>{Error = PurchaseResult.Disconnected.ToString()});
            }
        }

        public void RefreshGlobalTop(string country, Callback<LeaderBoard> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                // A null country is replaced by an empty string before it is written, so the body
                // always holds a string.
                country = country ?? string.Empty;
                var data = BinaryExtension.Save(writer => { writer.Write(country); });

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}leadersglobal?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => OnGlobalTop(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<LeaderBoard> { Error = PurchaseResult.Disconnected.ToString() });
            }
        }

        /// <summary>
        /// Sends a body of a single zero byte; the endpoint and the ids in the URL identify the
        /// request.
        /// </summary>
        public void RefreshFriendsTop(Callback<LeaderInfo[]> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write((byte) 0));

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}leadersfriends?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => OnFriendsTop(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<LeaderInfo[]> { Error = PurchaseResult.Disconnected.ToString() });
            }
        }

        /// <summary>
        /// A transport error is passed on as its text. Otherwise the body is read as an Int64
        /// session id followed by a Result decoded with LeaderBoard.Load. A parse failure, or a
        /// null www from a failed Send, throws inside the try and becomes an error string, so the
        /// callback still runs once.
        /// </summary>
        private void OnGlobalTop(WWW www, Callback<LeaderBoard> callback)
        {
            var result = new Result<LeaderBoard>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        // The session id is stored before the payload is read, so it is updated
                        // even if the result then fails to parse.
                        _sessionId = binaryReader.ReadInt64();
                        result = binaryReader.ReadResult(LeaderBoard.Load);
                    }

                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                // The message holds the full exception text, stack trace included, and the same
                // text goes to the log.
                result.Error = "OnTop exception:" + exc;
                Debug.Log(result.Error);
            }

            callback(result);
        }
        
        /// <summary>
        /// Same layout as OnGlobalTop, except that the payload is an array whose elements ReadArray
        /// decodes with LeaderInfo.Load. Its exceptions also carry the OnTop label.
        /// </summary>
        private void OnFriendsTop(WWW www, Callback<LeaderInfo[]> callback)
        {
            var result = new Result<LeaderInfo[]>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = binaryReader.ReadResult(reader => reader.ReadArray(LeaderInfo.Load));
                    }

                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                result.Error = "OnTop exception:" + exc;
                Debug.Log(result.Error);
            }

            callback(result);
        }

        /// <summary>
        /// Sends a single true value to the reset endpoint and reuses ProfileValidationCallback.
        /// The reply therefore has the same layout as a profile validation, and a reply without a
        /// transport error also clears the shared back-off.
        /// </summary>
        public void ResetDataModel(Callback<ProfileValidationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(true));

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}reset?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => ProfileValidationCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<ProfileValidationResult>(PurchaseResult.Disconnected.ToString()));
            }
        }
        
        /// <summary>
        /// Asks whether data exists for facebookId; DataModelExistCallback decodes the answer as
        /// one Boolean inside a Result.
        /// </summary>
        public void IsDataModelExist(string facebookId, Callback<bool> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(facebookId));

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}ifexist?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => DataModelExistCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                // Here the error text comes from OperationResult, not PurchaseResult as in the
                // leaderboard methods.
                callback(new Result<bool>(OperationResult.Disconnected.ToString()));
            }
        }
        
        /// <summary>
        /// Reads the session id, then a Result whose payload is one Boolean. A transport error
        /// yields a fresh Result that has only Error set, and exceptions are caught and logged in
        /// the same way as in OnGlobalTop.
        /// </summary>
        private void DataModelExistCallback(WWW www, Callback<bool> callback)
        {
            var result = new Result<bool>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = binaryReader.ReadResult(reader => reader.ReadBoolean());
                    }

                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                result.Error = "DataModelExistCallback exception:" + exc;
                Debug.Log(result.Error);
            }

            callback(result);
        }

        /// <summary>
        /// Sends facebookId to switch2facebook, and Switch2FacebookCallback decodes a GameProfile.
        /// _uniqueId is left unchanged here; after Open, only ChangeUniqueID replaces it.
        /// </summary>
        public void Switch2FacebookId(string facebookId, Callback<GameProfile> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(facebookId));

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}switch2facebook?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => Switch2FacebookCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<GameProfile>(OperationResult.Disconnected.ToString()));
            }
        }

        /// <summary>
        /// Reads the session id, then a Result decoded with GameProfile.Load; transport errors and
        /// exceptions are reported as in OnGlobalTop.
        /// </summary>
        private void Switch2FacebookCallback(WWW www, Callback<GameProfile> callback)
        {
            var result = new Result<GameProfile>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = binaryReader.ReadResult(GameProfile.Load);
                    }

                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                result.Error = "Switch2FacebookCallback exception:" + exc;
                Debug.Log(result.Error);
            }

            callback(result);
        }

        /// <summary>
        /// Parses the reply to RefreshStandartRaceTop: the session id, then a Result decoded with
        /// WeeklyLeaderBoard.Load.
        /// </summary>
        private void OnStandartRaceTop(WWW www, Callback<WeeklyLeaderBoard> callback)
        {
            var result = new Result<WeeklyLeaderBoard>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = binaryReader.ReadResult(WeeklyLeaderBoard.Load);
                    }

                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                result.Error = "OnStandartRaceTop exception:" + exc;
                Debug.Log(result.Error);
            }

            callback(result);
        }

        public void SendValidation(ProfileValidation validation, Callback<ProfileValidationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();

                // validation.Save is passed as the writer delegate, so the body is exactly what
                // ProfileValidation writes.
                var data = BinaryExtension.Save(validation.Save);
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}profile?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => ProfileValidationCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<ProfileValidationResult>
                             {
                                 Error = PurchaseResult.Disconnected.ToString()
                             });
            }
        }

        /// <summary>
        /// Builds the form before any status check. SendPurchaseValidation then checks the status
        /// and, when not Connected, drops the form and answers Disconnected.
        /// </summary>
        public void SendValidation(MultiPurchase multiPurchase, Callback<ProfileValidationResult> callback)
        {
            var form = new WWWForm();
            var data = BinaryExtension.Save(multiPurchase.Save);
            form.AddBinaryData("data", data);

            SendPurchaseValidation(form, callback);
        }

        /// <summary>
        /// Unlike the leaderboard parsers, a reply without a transport error sets the shared _delay
        /// to zero before decoding. A successful answer therefore also clears the connect back-off
        /// for all instances, even if parsing then fails.
        /// </summary>
        private void ProfileValidationCallback(WWW www, Callback<ProfileValidationResult> callback)
        {
            var result = new Result<ProfileValidationResult>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    _delay = 0f;

                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = binaryReader.ReadResult(ProfileValidationResult.Load);
                    }
                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                result.Error = "SendSessionData exception:" + exc;
                Debug.Log(result.Error);
            }

            callback(result);
        }

        /// <summary>
        /// Posts an already built form to the validate endpoint and sends the reply to
        /// PurchaseValidationCallback.
        /// </summary>
        private void SendPurchaseValidation(WWWForm form, Callback<ProfileValidationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                string uri = string.Format("{0}validate?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => PurchaseValidationCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<ProfileValidationResult>
                {
                    Error = PurchaseResult.Disconnected.ToString()
                });
            }
        }

        /// <summary>
        /// Decodes in the same way as ProfileValidationCallback, including the delay reset. On an
        /// exception, Error holds the bare exception text, and only the log line carries the
        /// prefix.
        /// </summary>
        private void PurchaseValidationCallback(WWW www, Callback<ProfileValidationResult> callback)
        {
            var result = new Result<ProfileValidationResult>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    _delay = 0f;

                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = binaryReader.ReadResult(ProfileValidationResult.Load);
                    }
                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                Debug.Log("SendSessionData exception:" + exc);
                result.Error = exc.ToString();
            }

            callback(result);
        }

        public void SendPersonalisationInfo(PersonalisationInfo personalisationInfo,
                                            Action<OperationResult> callback)
        {
            // A null argument gets NotValid before the status is checked, so it is reported as
            // NotValid even while disconnected.
            if (personalisationInfo == null)
            {
                callback(OperationResult.NotValid);
                return;
            }

            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(personalisationInfo.Save);
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}personalisation?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => PersonalisationSendCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        /// <summary>
        /// Starts from UnknownError, which is what the caller gets for a null www, a transport
        /// error or a parse failure; the text of the transport error is not passed on. On success,
        /// the byte after the session id is cast to OperationResult.
        /// </summary>
        private void PersonalisationSendCallback(WWW www, Action<OperationResult> callback)
        {
            var result = OperationResult.UnknownError;
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    // The back-off is cleared as soon as the transport succeeds, before the body
                    // is read.
                    _delay = 0f;

                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = (OperationResult)binaryReader.ReadByte();
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("PersonalisationSendCallback exception:" + exc);
            }

            callback(result);
        }

        public void SendPushNotificationKey(PushNotificationKey pushNotificationKey, 
                                            Action<OperationResult> callback)
        {
            // Refused with NotValid when either the key object or its Key is null, and this is
            // checked before the status.
            if (pushNotificationKey == null || pushNotificationKey.Key == null)
            {
                callback(OperationResult.NotValid);
                return;
            }

            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(pushNotificationKey.Save);
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}notificationkey?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => PushNotificationKeyCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        /// <summary>
        /// Same decoding and the same UnknownError fallback as PersonalisationSendCallback,
        /// including the reset of the shared delay.
        /// </summary>
        private void PushNotificationKeyCallback(WWW www, Action<OperationResult> callback)
        {
            var result = OperationResult.UnknownError;
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    _delay = 0f;

                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = (OperationResult)binaryReader.ReadByte();
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("NotificationKeySendCallback exception:" + exc);
            }

            callback(result);
        }

        public void SendCountry(string country, Action<OperationResult> callback)
        {
            // Unlike RefreshGlobalTop, which sends an empty string for null, this method refuses a
            // null country with NotValid.
            if (country == null)
            {
                callback(OperationResult.NotValid);
                return;
            }

            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(country));
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}country?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => CountryCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        /// <summary>
        /// Decodes the session id and a one-byte OperationResult and clears the shared delay; every
        /// other outcome leaves UnknownError.
        /// </summary>
        private void CountryCallback(WWW www, Action<OperationResult> callback)
        {
            var result = OperationResult.UnknownError;
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    _delay = 0f;

                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        result = (OperationResult)binaryReader.ReadByte();
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("CountryCallback exception:" + exc);
            }

            callback(result);
        }

        /// <summary>
        /// Asks for one friend's garage by facebookFriendId; when not Connected, the error text is
        /// the name of OperationResult.Disconnected.
        /// </summary>
        public void GetFriendGarageInfo(string facebookFriendId, Callback<FriendGarageInfo> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(facebookFriendId));
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}friendgarage?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => GarageInfoCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<FriendGarageInfo> { Error = OperationResult.Disconnected.ToString() });
            }
            
        }

        /// <summary>
        /// On success it calls back from inside the using block and returns, which skips the
        /// fallback below. A null www, a transport error or an exception all end in one
        /// UnknownError result, so the server's error text is not passed on.
        /// </summary>
        private void GarageInfoCallback(WWW www, Callback<FriendGarageInfo> callback)
        {
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        Result<FriendGarageInfo> friendGarageInfo = binaryReader.ReadResult(FriendGarageInfo.Load);
                        callback(friendGarageInfo);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("GarageInfoCallback exception:" + exc);
            }

            callback(new Result<FriendGarageInfo> { Error = OperationResult.UnknownError.ToString()});
        }

        /// <summary>
        /// Sends a body of one zero byte; GaragesInfosCallback decodes the reply array.
        /// </summary>
        public void GetFriendsGaragesInfo(Callback<FriendGarageInfo[]> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write((byte)0));
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}friendsgarages?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                            _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => GaragesInfosCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<FriendGarageInfo[]> { Error = OperationResult.Disconnected.ToString() });
            }
        }

        /// <summary>
        /// Array version of GarageInfoCallback: ReadArray applies FriendGarageInfo.Load to each
        /// element, and every failure becomes UnknownError. Its log label is the same as
        /// GarageInfoCallback's, so the log line alone does not show which one failed.
        /// </summary>
        private void GaragesInfosCallback(WWW www, Callback<FriendGarageInfo[]> callback)
        {
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        Result<FriendGarageInfo[]> friendGarageInfo = binaryReader.ReadResult(
                                                                        r => r.ReadArray(FriendGarageInfo.Load));

                        callback(friendGarageInfo);

                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("GarageInfoCallback exception:" + exc);
            }

            callback(new Result<FriendGarageInfo[]> { Error = OperationResult.UnknownError.ToString() });
        }

        public void ApprovePurchase(string id, string receipt, string codedReceipt, BillingPlatform platform, 
                                    Action<OperationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                // The body order is id, receipt, codedReceipt, then the platform as one byte; a
                // reader has to take them in this same order.
                var data = BinaryExtension.Save(writer =>
                                                    {
                                                        writer.Write(id);
                                                        writer.Write(receipt);
                                                        writer.Write(codedReceipt);
                                                        writer.Write((byte)platform);
                                                    });
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}billing?&uniqueId={1}&sessionId={2}", _proxyClient.GameServerUrl,
                                           _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => ApprovePurchaseCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        /// <summary>
        /// Passes on the OperationResult byte that follows the session id. It leaves the shared
        /// delay untouched, and any failure reports UnknownError.
        /// </summary>
        private void ApprovePurchaseCallback(WWW www, Action<OperationResult> callback)
        {
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        var result = (OperationResult)binaryReader.ReadByte();
                        callback(result);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("PurchaseCallback exception:" + exc);
            }

            callback(OperationResult.UnknownError);
        }

        /// <summary>
        /// Called by Open and again by OnConnectResponce after each failed transport. A
        /// Disconnecting status ends the loop by becoming Disconnected, and any status other than
        /// Connecting throws. With no proxy client it returns at once, and the status stays
        /// Connecting.
        /// </summary>
        private void TryConnect()
        {
            if (Status == ClientStatus.Disconnecting)
            {
                Status = ClientStatus.Disconnected;
                return;
            }

            if (Status != ClientStatus.Connecting)
            {
                throw new InvalidOperationException("Internal error");
            }

            if (_proxyClient == null)
            {
                return;
            }

            // The connect URL has no sessionId because none has been issued yet; Send still
            // appends &i=N.
            string uri = _proxyClient.GameServerUrl + "connect?uniqueId=" + _uniqueId + "&version=S";

            // A null form makes Send create a plain request instead of a form post.
            IEnumerator send = Send(uri, null, OnConnectResponce, true);

            _proxyClient.StartCoroutine(send);
        }

        /// <summary>
        /// A reply without a transport error clears the back-off and must hold a nonzero Int64
        /// session id followed by the unique id this client sent. If the reply fails these checks
        /// or cannot be parsed, the status becomes Disconnected and the acceptor is notified, with
        /// no retry; only a null www or a transport error retries.
        /// </summary>
        private void OnConnectResponce(WWW www)
        {
            if (www != null && string.IsNullOrEmpty(www.error))
            {
                _delay = 0f;

                try
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        // Stored before the checks, so a rejected reply still replaces _sessionId.
                        _sessionId = binaryReader.ReadInt64();
                        string uniqueId = binaryReader.ReadString();
                        // For a client opened with u1, a reply holding session 42 and u1 connects,
                        // while session 0 or the id u2 throws into the catch below.
                        if (_sessionId != 0 && uniqueId == _uniqueId)
                        {
                            // A Close while the connect was in flight wins over the reply.
                            Status = Status == ClientStatus.Disconnecting ? ClientStatus.Disconnected : ClientStatus.Connected;
                        }
                        else
                        {
                            throw new Exception("Wrong connection data");
                        }
                    }
                }
                catch (Exception exc)
                {
                    Debug.Log("OnConnectResponce exception:" + exc);
                    Status = ClientStatus.Disconnected;
                    _connectionAcceptor.OnConnectionAcceptError();
                }
            }
            else
            {
                // A transport error retries after a growing back-off, and repeats until a reply
                // arrives or Close switches the status to Disconnecting.
                IncreaseDelay();
                TryConnect();
            }
        }

        private static IEnumerator Send(string url, WWWForm form, Action<WWW> callback, bool uniqueUrl)
        {
            // Every request waits out the shared back-off before it is sent, not only connect
            // retries.
            if (_delay > 0)
            {
                yield return new WaitForSeconds(_delay);
            }

            WWW www = null;
            DateTime started = DateTime.UtcNow;

            if (uniqueUrl)
            {
                // Interlocked.Increment keeps the counter unique across instances. For example,
                // the third request since startup gets url + "&i=3", so no two requests share a
                // URL.
                url += "&i=" + Interlocked.Increment(ref _index);
            }

            try
            {
                // EscapeUriString escapes characters such as spaces across the whole URL but
                // leaves reserved characters such as & and = alone, so the query structure stays
                // intact.
                string uri = Uri.EscapeUriString(url);
                // With a form, WWW sends a POST carrying the form data; without one, it sends a
                // GET.
                www = form != null ? new WWW(uri, form) : new WWW(uri);
            }
            catch(Exception exc)
            {
                // Construction failures are only logged. www stays null, so the wait loop is
                // skipped and the callback receives null.
                Debug.LogError("HTTP Send error WWW is null?" + (www == null));
                Debug.LogError(exc);
            }

            // yield return null resumes on the next frame, so a pending request is checked once
            // per frame.
            while (www != null && !www.isDone)
            {
                yield return null;

                CheckTimeout(ref started);
            }

            callback(www);
        }

        /// <summary>
        /// Moves started to the current time whenever more than _timeOut has passed since it. For
        /// example, a check 21 seconds after the start resets the mark, and the next window is
        /// measured from there.
        /// </summary>
        private static void CheckTimeout(ref DateTime started)
        {
            var time = DateTime.UtcNow;
            TimeSpan elapsed = time - started;
            if (elapsed > _timeOut)
            {
                started = time;
            }
        }

        /// <summary>
        /// Starts the back-off at 0.2 seconds and doubles it on each failure up to DelayMax: from 0
        /// it goes to 0.2, then 0.4, 0.8, 1.6, 3.2, 6.4 and 12.8, after which 25.6 is capped to 20.
        /// The 0.1 threshold treats zero as no back-off yet.
        /// </summary>
        private void IncreaseDelay()
        {
            if (_delay < 0.1f)
            {
                _delay = 0.2f;
            }
            else
            {
                _delay += _delay;
                if (_delay > DelayMax)
                {
                    _delay = DelayMax;
                }
            }
        }
        
        public void Migrate(GameDatas gameDatas, Callback<GameProfile> callback)
        {
        }

        private static void MigrateCallback(WWW www, Callback<GameProfile> callback)
        {
        }

        /// <summary>
        /// Sends a body of one zero byte. When not Connected, the error text is the name of
        /// ClientStatus.Disconnected, not of an OperationResult or PurchaseResult value.
        /// </summary>
        public void RefreshInfo(Callback<RefreshInfo> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write((byte)0));
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}refreshinfo?&uniqueId={1}&sessionId={2}",
                                           _proxyClient.GameServerUrl, _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => RefreshInfoCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(new Result<RefreshInfo> { Error = ClientStatus.Disconnected.ToString() });
            }
        }

        /// <summary>
        /// Reads the session id, then a Result decoded by the data type's Load; transport errors
        /// and exceptions are reported as in OnGlobalTop.
        /// </summary>
        private void RefreshInfoCallback(WWW www, Callback<RefreshInfo> callback)
        {
            var result = new Result<RefreshInfo>();
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        // Fully qualified because, inside this class, RefreshInfo on its own names
                        // the RefreshInfo method, not the data type.
                        result = binaryReader.ReadResult(DataModel.RefreshInfo.Load);
                    }

                }
                else
                {
                    result.Error = www.error;
                }
            }
            catch (Exception exc)
            {
                result.Error = "RefreshInfo exception:" + exc;
                Debug.Log(result.Error);
            }

            callback(result);
        }

        /// <summary>
        /// Sends the offer id as an Int32 to setoffercompleted. PurchaseOffer sends the same body
        /// to a different endpoint, and both decode their replies through OperationResultCallback.
        /// </summary>
        public void SetCompleted(int offerId, Action<OperationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(offerId));

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}setoffercompleted?&uniqueId={1}&sessionId={2}",
                                           _proxyClient.GameServerUrl, _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => OperationResultCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        public void TakePrize(int prizeId, PrizeReason reason, Action<OperationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                // The body is prizeId as an Int32 followed by the reason as one byte.
                var data = BinaryExtension.Save(
                    writer =>
                        {
                            writer.Write(prizeId);
                            writer.Write((byte) reason);
                        });
                
                form.AddBinaryData("data", data);

                string uri = string.Format("{0}takeprize?&uniqueId={1}&sessionId={2}",
                                           _proxyClient.GameServerUrl, _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => OperationResultCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        /// <summary>
        /// Same body and parser as SetCompleted, sent to the purchaseoffer endpoint.
        /// </summary>
        public void PurchaseOffer(int offerId, Action<OperationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(offerId));

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}purchaseoffer?&uniqueId={1}&sessionId={2}",
                                           _proxyClient.GameServerUrl, _uniqueId, _sessionId);

                IEnumerator send = Send(uri, form, www => OperationResultCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        /// <summary>
        /// Differs from the other offer calls in four ways. The offer id goes both in the body and
        /// in an offerId query value, no sessionId is sent, the URL is logged, and the reply is
        /// read without a session id, so _sessionId keeps its current value.
        /// </summary>
        public void DebugConfirmOffer(int offerId, Action<OperationResult> callback)
        {
            if (Status == ClientStatus.Connected)
            {
                var form = new WWWForm();
                var data = BinaryExtension.Save(writer => writer.Write(offerId));

                form.AddBinaryData("data", data);

                string uri = string.Format("{0}confirmoffer?&uniqueId={1}&offerId={2}",
                                           _proxyClient.GameServerUrl, _uniqueId, offerId);

                Debug.Log("Confirm offer url:" + uri);
                IEnumerator send = Send(uri, form, www => DebugOperationResultCallback(www, callback), true);
                _proxyClient.StartCoroutine(send);
            }
            else
            {
                callback(OperationResult.Disconnected);
            }
        }

        /// <summary>
        /// Shared parser for SetCompleted, TakePrize and PurchaseOffer: the session id, then one
        /// OperationResult byte. Transport errors, a null www and parse failures all become
        /// UnknownError, and the shared delay is left unchanged.
        /// </summary>
        private void OperationResultCallback(WWW www, Action<OperationResult> callback)
        {
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        _sessionId = binaryReader.ReadInt64();
                        var result = (OperationResult) binaryReader.ReadByte();
                        callback(result);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("OperationResultCallback exception:" + exc);
            }

            callback(OperationResult.UnknownError);
        }

        /// <summary>
        /// Reads a single OperationResult byte from the start of the body, with no leading session
        /// id. Every failure becomes UnknownError, as in OperationResultCallback.
        /// </summary>
        private void DebugOperationResultCallback(WWW www, Action<OperationResult> callback)
        {
            try
            {
                if (www != null && string.IsNullOrEmpty(www.error))
                {
                    byte[] bytes = www.bytes;
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var binaryReader = new BinaryReader(memoryStream))
                    {
                        var result = (OperationResult)binaryReader.ReadByte();
                        callback(result);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Log("OperationResultCallback exception:" + exc);
            }

            callback(OperationResult.UnknownError);
        }
    }
}
