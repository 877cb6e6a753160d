// Stand-in for the PhotonCustomPropsUtils helper plugin: room properties kept under keys scoped by a mod's id,
// on the room of the Photon stand-in. The loader loads it before the shop, as the hard dependency says.

using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PhotonCustomPropsUtils
{
    public enum RoomEventType
    {
        Changed
    }

    public class PhotonCustomPropsUtilsPlugin : MonoBehaviour
    {
        private static PhotonCustomPropsUtilsPlugin? _loaded;
        private readonly Dictionary<string, PhotonScopedManager> _managers = new();

        public static bool IsReady => _loaded != null;

        public static event Action? OnReady;

        private void Awake()
        {
            _loaded = this;
            OnReady?.Invoke();
        }

        private void OnDestroy()
        {
            foreach (var manager in _managers.Values) PhotonNetwork.RemoveCallbackTarget(manager);
            _loaded = null;
        }

        public static PhotonScopedManager GetManager(string modId)
        {
            if (!_loaded!._managers.TryGetValue(modId, out var manager))
            {
                _loaded._managers[modId] = manager = new PhotonScopedManager(modId);
                PhotonNetwork.AddCallbackTarget(manager);
            }

            return manager;
        }
    }

    public class PhotonScopedManager : IInRoomCallbacks
    {
        private readonly string _prefix;
        private readonly Dictionary<string, List<Action<object>>> _roomProperties = new();
        private readonly List<Action<Room>> _onJoinedRoom = new();

        internal PhotonScopedManager(string modId) => _prefix = modId + "_";

        public void SetRoomProperty(string key, object value) =>
            PhotonNetwork.CurrentRoom?.SetCustomProperties(new Hashtable { [_prefix + key] = value });

        // Only change events are raised here.
        public void RegisterRoomProperty<T>(string key, RoomEventType eventType, Action<T> callback)
        {
            if (!_roomProperties.TryGetValue(key, out var callbacks)) _roomProperties[key] = callbacks = new();
            callbacks.Add(value => callback((T)value));
        }

        public void RegisterOnJoinedRoom(Action<Room> callback) => _onJoinedRoom.Add(callback);

        public void OnJoinedRoom()
        {
            foreach (var callback in _onJoinedRoom.ToArray()) callback(PhotonNetwork.CurrentRoom!);
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            foreach (var (key, value) in propertiesThatChanged)
                if (key is string name && name.StartsWith(_prefix) &&
                    _roomProperties.TryGetValue(name.Substring(_prefix.Length), out var callbacks))
                    foreach (var callback in callbacks.ToArray()) callback(value);
        }

        public void OnLeftRoom()
        {
        }

        public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
        }

        public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
        }

        public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
        }

        public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps)
        {
        }
    }
}
