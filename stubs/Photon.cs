// Stand-in for Photon PUN and Photon Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one room
// in this process and no server. The host creates, joins and leaves it and plays the other players.

using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(bool isLocal) => IsLocal = isLocal;

        public bool IsLocal { get; }
    }

    public class Room
    {
        public Room(Player masterClient)
        {
            MasterClient = masterClient;
            Players.Add(masterClient);
        }

        public Player MasterClient { get; internal set; }
        public List<Player> Players { get; } = new();
        public Hashtable CustomProperties { get; } = new();

        public void SetCustomProperties(Hashtable propertiesToSet)
        {
            // Applied and announced at once; in PUN the change goes through the server and
            // OnRoomPropertiesUpdate arrives later.
            foreach (var (key, value) in propertiesToSet) CustomProperties[key] = value;
            Photon.Pun.PhotonNetwork.Raise<IInRoomCallbacks>(target => target.OnRoomPropertiesUpdate(propertiesToSet));
        }

        // Host side: another player enters.
        public void AddPlayer(Player player)
        {
            Players.Add(player);
            Photon.Pun.PhotonNetwork.Raise<IInRoomCallbacks>(target => target.OnPlayerEnteredRoom(player));
        }
    }

    public interface IInRoomCallbacks
    {
        void OnJoinedRoom();
        void OnLeftRoom();
        void OnMasterClientSwitched(Player newMasterClient);
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
    }

    public enum DisconnectCause
    {
        None
    }

    public class RegionHandler
    {
    }

    public class FriendInfo
    {
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        Others
    }

    public class PhotonView
    {
        /// <summary>
        /// Only printed; PUN sends the call to the other clients.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            Console.WriteLine($"RPC {methodName} to {target}" +
                              string.Concat(parameters.OfType<byte[]>().Select(bytes => $" ({bytes.Length} bytes)")));
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new();

        public static Photon.Realtime.Player LocalPlayer { get; } = new(true);
        public static Room? CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => CurrentRoom?.MasterClient == LocalPlayer;

        public static void AddCallbackTarget(object target) => Targets.Add(target);
        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        // The local player makes the room and is its master client.
        public static void CreateRoom(string roomName)
        {
            // No server is involved and the name is ignored; PUN only creates a room when
            // connected and reports back later through callbacks.
            CurrentRoom = new Room(LocalPlayer);
            Raise<IMatchmakingCallbacks>(target => target.OnCreatedRoom());
            Raise<IInRoomCallbacks>(target => target.OnJoinedRoom());
        }

        // The local player joins a room whose master is another player.
        public static void JoinRoom(string roomName)
        {
            CurrentRoom = new Room(new Photon.Realtime.Player(false));
            CurrentRoom.Players.Add(LocalPlayer);
            Raise<IInRoomCallbacks>(target => target.OnJoinedRoom());
        }

        public static void LeaveRoom()
        {
            if (CurrentRoom == null) return;
            CurrentRoom = null;
            Raise<IInRoomCallbacks>(target => target.OnLeftRoom());
        }

        public static void SetMasterClient(Photon.Realtime.Player masterClientPlayer)
        {
            // Any client may switch the master here; in PUN only the master client can call
            // SetMasterClient.
            CurrentRoom!.MasterClient = masterClientPlayer;
            Raise<IInRoomCallbacks>(target => target.OnMasterClientSwitched(masterClientPlayer));
        }

        internal static void Raise<T>(Action<T> callback)
        {
            foreach (var target in Targets.OfType<T>().ToArray()) callback(target);
        }
    }
}
