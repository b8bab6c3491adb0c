// Stand-in for Photon PUN (with Realtime and ExitGames) and its server: the host sets the room and the
// local player, reads each raised event, and hands arriving events to the callback targets.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
    }

    public class Room
    {
        public int PlayerCount;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static Room CurrentRoom;
        public static Player LocalPlayer;
        public static readonly List<object> CallbackTargets = new List<object>();
        // Every event raised, in order, for the host to read.
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options, SendOptions SendOptions)> Raised =
            new List<(byte, object, RaiseEventOptions, SendOptions)>();

        public static void AddCallbackTarget(object target) => CallbackTargets.Add(target);

        public static void RemoveCallbackTarget(object target) => CallbackTargets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Raised.Add((eventCode, eventContent, raiseEventOptions, sendOptions));
            return true;
        }

        // Not PUN's: what the client does when another player's event arrives.
        public static void Receive(EventData photonEvent)
        {
            foreach (object target in CallbackTargets.ToArray()) (target as IOnEventCallback)?.OnEvent(photonEvent);
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public bool IsMine;
        public Player Owner;
    }
}
