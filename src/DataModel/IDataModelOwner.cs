/*
 * Interface giving access to a Unity MonoBehaviour and an IHttpClient, plus a Synchronize step
 * that takes a GameProfile.
 */
using System;
using AntiCheatToolkit;
using DataModel;
using DataModel.DataSpace;
using DataModel.Validations;
using Http;
using LitJson;
using UnityEngine;

using Object = UnityEngine.Object;

namespace DataModel
{
    internal interface IDataModelOwner
    {
        MonoBehaviour MonoBehaviour { get; }
        IHttpClient HttpClient { get; }
        void Synchronize(GameProfile gameProfile);
    }
}
