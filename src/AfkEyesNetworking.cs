/*
 * Shares AFK state between players through Photon room events and shows a floating "AFK" label
 * above remote avatars that reported it. BroadcastAfk sends the local state to others. OnEvent
 * stores each sender's actor number with its receive time in afkSince. Update drops entries older
 * than EntryTimeout, turns labels toward the camera every frame, and every 0.25 s runs PollLabels
 * to create, place, show or hide labels. The sender's 5-second resends keep a held entry alive. A
 * player who stops sending loses the label after 12 seconds.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace AfkEyes
{
    public class AfkEyesNetworking : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Event code used by both sides; the payload is an int array of the actor number and then
        /// 1 for AFK or 0 for not AFK.
        /// </summary>
        private const byte AfkStateEvent = 76;
        private const float RefreshInterval = 5f;
        /// <summary>
        /// With resends every 5 s, an entry received at t lasts until t+12, so one lost resend at
        /// t+5 is covered by the one at t+10.
        /// </summary>
        private const float EntryTimeout = 12f;
        /// <summary>
        /// World-unit offset above the avatar's position.
        /// </summary>
        private const float LabelHeight = 2.2f;

        /// <summary>
        /// Set in Awake; every static entry point does nothing while it is null.
        /// </summary>
        public static AfkEyesNetworking Instance { get; private set; }

        /// <summary>
        /// Maps actor number to the Time.time at which the latest AFK=1 event arrived.
        /// </summary>
        private readonly Dictionary<int, float> afkSince = new Dictionary<int, float>();
        private readonly Dictionary<PlayerAvatar, TextMeshPro> labels = new Dictionary<PlayerAvatar, TextMeshPro>();
        /// <summary>
        /// Reused buffer for keys to remove after enumerating labels.
        /// </summary>
        private readonly List<PlayerAvatar> deadScratch = new List<PlayerAvatar>();
        private bool registered;
        private float nextRefresh;
        private float nextLabelPoll;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDisable()
        {
            Unregister();
            ClearLabels();
            afkSince.Clear();
        }

        private void EnsureRegistered()
        {
            // Checked every level frame, so registration happens as soon as a room is joined.
            if (!registered && PhotonNetwork.InRoom)
            {
                PhotonNetwork.AddCallbackTarget(this);
                registered = true;
            }
        }

        private void Unregister()
        {
            if (!registered) return;
            PhotonNetwork.RemoveCallbackTarget(this);
            registered = false;
        }

        private static bool ShouldNetwork()
        {
            Room room = PhotonNetwork.CurrentRoom;
            // With fewer than two players nothing is sent. The periodic resend still reaches a
            // player who joins while AFK is held.
            return room != null && room.PlayerCount > 1;
        }

        public static void BroadcastAfk(bool afk)
        {
            if (Instance == null || !ShouldNetwork()) return;
            int actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            if (actor < 0) return;
            try
            {
                // Sent reliably to everyone except the sender.
                PhotonNetwork.RaiseEvent(AfkStateEvent, new int[] { actor, afk ? 1 : 0 },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            catch { }
        }

        public static void RefreshIfNeeded(bool sustaining)
        {
            if (Instance == null || !sustaining || !ShouldNetwork()) return;
            // Example: a send at t=100 sets the next allowed send to t=105, and calls before that
            // return here.
            if (Time.time < Instance.nextRefresh) return;
            Instance.nextRefresh = Time.time + RefreshInterval;
            BroadcastAfk(true);
        }

        public void OnEvent(EventData eventData)
        {
            // Ignores other event codes and malformed payloads. Events naming the local actor are
            // also dropped.
            if (eventData.Code != AfkStateEvent) return;
            int[] data = eventData.CustomData as int[];
            if (data == null || data.Length < 2) return;
            int actor = data[0];
            if (actor == (PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1)) return;
            // The receive time is stored, not the send time.
            if (data[1] == 1) afkSince[actor] = Time.time;
            else afkSince.Remove(actor);
        }

        private void Update()
        {
            // Outside a level run, the callback, the labels and all entries are torn down.
            if (RunManager.instance == null || GameDirector.instance == null || !SemiFunc.RunIsLevel())
            {
                Unregister();
                ClearLabels();
                afkSince.Clear();
                return;
            }
            EnsureRegistered();
            ExpireEntries();

            Camera cam = Camera.main;
            deadScratch.Clear();
            // Runs every frame so labels face the camera; destroyed avatars or labels are
            // collected and removed after the loop, since a dictionary cannot change while it is
            // being enumerated. A label left without its avatar is destroyed with it.
            foreach (KeyValuePair<PlayerAvatar, TextMeshPro> kv in labels)
            {
                if (kv.Key == null || kv.Value == null)
                {
                    if (kv.Value != null) Destroy(kv.Value.gameObject);
                    deadScratch.Add(kv.Key);
                    continue;
                }
                if (cam != null && kv.Value.gameObject.activeSelf)
                {
                    Vector3 dir = kv.Value.transform.position - cam.transform.position;
                    if (dir.sqrMagnitude > 0.001f) kv.Value.transform.rotation = Quaternion.LookRotation(dir);
                }
            }
            foreach (PlayerAvatar k in deadScratch) labels.Remove(k);
            deadScratch.Clear();

            // Labels are re-evaluated only every 0.25 s, while rotation runs every frame.
            if (Time.time < nextLabelPoll) return;
            nextLabelPoll = Time.time + 0.25f;
            PollLabels();
        }

        private void ExpireEntries()
        {
            // Keys are collected first because the dictionary cannot change while it is being
            // enumerated.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, float> kv in afkSince)
            {
                if (Time.time - kv.Value > EntryTimeout) stale.Add(kv.Key);
            }
            foreach (int a in stale) afkSince.Remove(a);
        }

        private void PollLabels()
        {
            if (!AfkEyesBehavior.InGameplayLevel())
            {
                ClearLabels();
                return;
            }

            PlayerAvatar[] avatars;
            // The scene-wide search is limited to one run per poll interval.
            try { avatars = Object.FindObjectsOfType<PlayerAvatar>(); }
            catch { return; }

            HashSet<PlayerAvatar> active = new HashSet<PlayerAvatar>();
            int localActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            foreach (PlayerAvatar avatar in avatars)
            {
                if (avatar == null) continue;
                int actor = ActorOf(avatar);
                if (actor < 0 || actor == localActor) continue;
                // Skips actors with no entry or an entry past the timeout.
                if (!afkSince.TryGetValue(actor, out float t) || Time.time - t > EntryTimeout) continue;

                active.Add(avatar);
                TextMeshPro tmp = EnsureLabel(avatar);
                // Position updates only at each poll, so the label follows the avatar in 0.25 s
                // steps.
                tmp.transform.position = avatar.transform.position + Vector3.up * LabelHeight;
                if (!tmp.gameObject.activeSelf) tmp.gameObject.SetActive(true);
            }

            // Labels for avatars that are no longer AFK are hidden, not destroyed, and are reused
            // if that player goes AFK again.
            foreach (KeyValuePair<PlayerAvatar, TextMeshPro> kv in labels)
            {
                if (!active.Contains(kv.Key) && kv.Value != null && kv.Value.gameObject.activeSelf)
                    kv.Value.gameObject.SetActive(false);
            }
        }

        private static int ActorOf(PlayerAvatar avatar)
        {
            try
            {
                PhotonView view = Traverse.Create(avatar).Field("photonView").GetValue<PhotonView>();
                // A missing view or a locally owned view gives -1, so the local avatar never gets
                // a label.
                if (view == null || view.IsMine) return -1;
                return view.Owner != null ? view.Owner.ActorNumber : -1;
            }
            catch { return -1; }
        }

        private TextMeshPro EnsureLabel(PlayerAvatar avatar)
        {
            // An existing label is reused unless it was destroyed; a destroyed one is replaced
            // under the same key.
            if (labels.TryGetValue(avatar, out TextMeshPro tmp) && tmp != null) return tmp;
            GameObject go = new GameObject("AfkEyesLabel");
            TextMeshPro t = go.AddComponent<TextMeshPro>();
            t.alignment = TextAlignmentOptions.Center;
            t.fontSize = 48f;
            t.color = new Color(1f, 0.85f, 0.2f);
            t.text = "AFK";
            go.transform.localScale = Vector3.one * 0.04f;
            // Created hidden; PollLabels positions it before activating it.
            go.SetActive(false);
            labels[avatar] = t;
            return t;
        }

        private void ClearLabels()
        {
            foreach (KeyValuePair<PlayerAvatar, TextMeshPro> kv in labels)
            {
                if (kv.Value != null) Destroy(kv.Value.gameObject);
            }
            labels.Clear();
        }
    }
}
