// Plays the host's part: loads the plug-in as BepInEx does, sets up a two-player level and runs frames
// at 10 per second, printing what a player would see whenever it changes.
using System;
using System.Linq;
using AfkEyes;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;

// Idle time to run before the key press; the default of 65 goes past the 60-second AfkSeconds
// default that the tests show the plug-in writing to its config.
float idleSeconds = args.Length > 0 ? float.Parse(args[0]) : 65;

PlayerAvatar local = TwoPlayerLevel.SetUp();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

string lastOverride = null, lastLabel = null;
int eventsSeen = 0;
void Frames(float seconds, bool keyHeld = false)
{
    // Rounding keeps float error out of the frame count, so 0.1 second is exactly one frame.
    for (int i = 0; i < Math.Round(seconds * 10); i++)
    {
        Input.anyKey = keyHeld;
        // Cleared before each frame, so an override is reported only while the plug-in sets it
        // again during that frame.
        local.playerExpression.overrideExpression = null;
        Engine.RunFrame(0.1f);
        string at = $"[t={Time.time:F1}s] ";
        PlayerExpression e = local.playerExpression;
        string over = e.overrideExpression == null ? "none" : $"{e.expressions.IndexOf(e.overrideExpression)} '{e.overrideExpression.expressionName}' at {e.overrideAmount}";
        if (over != lastOverride) Console.WriteLine(at + "expression override: " + (lastOverride = over));
        // Skipping the first eventsSeen entries prints only the events raised during this frame.
        foreach (var sent in PhotonNetwork.Raised.Skip(eventsSeen))
            Console.WriteLine(at + $"event {sent.Code} [{string.Join(", ", (int[])sent.Content)}] to {sent.Options.Receivers}, reliable={sent.SendOptions.Reliability}");
        eventsSeen = PhotonNetwork.Raised.Count;
        TextMeshPro label = UnityEngine.Object.FindObjectsOfType<TextMeshPro>().FirstOrDefault();
        string shown = label == null ? "hidden" : $"'{label.text}' shown at {label.transform.position}";
        if (shown != lastLabel) Console.WriteLine(at + "label over Remote: " + (lastLabel = shown));
    }
}

Frames(idleSeconds);
Frames(0.1f, keyHeld: true);
// Actor 2, the remote player, reports state 1. Over the next 15 seconds its label appears and then
// goes, since the tests show that a label lasts twelve seconds without a refresh.
PhotonNetwork.Receive(new EventData { Code = 76, CustomData = new[] { 2, 1 } });
Frames(2);
Frames(13);
