/*
 * Declares the HTTP client contract: a four-state connection status with a change event, an
 * acceptor with a single error callback, and request methods for validation, purchases,
 * leaderboards, friends, offers, prizes and profile migration.
 */
using System;
using DataModel;
using DataModel.DataSpace;
using DataModel.Purchases;
using DataModel.Validations;
using LitJson;

namespace Http
{
    public enum ClientStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public interface IConnectionAcceptor
    {
        void OnConnectionAcceptError();
    }

    /// <summary>
    /// Every method returns void and hands its result to a callback: Callback&lt;T&gt; where data
    /// comes back, Action&lt;OperationResult&gt; where only an outcome does.
    /// </summary>
    public interface IHttpClient
    {
        event Action<ClientStatus> StatusChangedEvent;

        ClientStatus Status { get;  }

		void Open(string uniqueId);
        void Close();
        void ChangeUniqueID(String id);
        /// <summary>
        /// Two overloads send either a single ProfileValidation or a MultiPurchase, and both report
        /// a ProfileValidationResult.
        /// </summary>
        void SendValidation(ProfileValidation validation, Callback<ProfileValidationResult> callback);
        void SendValidation(MultiPurchase multiPurchase, Callback<ProfileValidationResult> callback);
        void SendPersonalisationInfo(PersonalisationInfo personalisationInfo, Action<OperationResult> callback);
        void SendPushNotificationKey(PushNotificationKey pushNotificationKey, Action<OperationResult> callback);
        void SendCountry(String country, Action<OperationResult> callback);
        void GetFriendGarageInfo(string facebookFriendId, Callback<FriendGarageInfo> callback);
        void GetFriendsGaragesInfo(Callback<FriendGarageInfo[]> callback);
        void ApprovePurchase(String id, String receipt, String codedReceipt, BillingPlatform platform, Action<OperationResult> callback);
        /// <summary>
        /// Takes the client's DateTime alongside the map, unlike the other leaderboard requests.
        /// </summary>
        void RefreshStandartRaceTop(MapId mapId, DateTime clientDateTime, Callback<WeeklyLeaderBoard> callback);
        void RefreshGlobalTop(String country, Callback<LeaderBoard> callback);
        void RefreshFriendsTop(Callback<LeaderInfo[]> callback);
        void RefreshInfo(Callback<RefreshInfo> callback);
        void SetCompleted(int offerId, Action<OperationResult> callback);
        void TakePrize(int prizeId, PrizeReason reason, Action<OperationResult> callback);

        void PurchaseOffer(Int32 offerId, Action<OperationResult> callback);
        
        void DebugConfirmOffer(Int32 offerId, Action<OperationResult> callback);
        
        void ResetDataModel(Callback<ProfileValidationResult> callback);
        
        void IsDataModelExist(String facebookId, Callback<Boolean> callback);

        /// <summary>
        /// Switch2FacebookId and Migrate both answer with a full GameProfile rather than an
        /// OperationResult.
        /// </summary>
        void Switch2FacebookId(String facebookId, Callback<GameProfile> callback);

        void Migrate(GameDatas gameDatas, Callback<GameProfile> callback);
    }
}
