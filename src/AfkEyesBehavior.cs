/*
 * Puts the local player's avatar into a closed-eyes expression after a stretch without input, and
 * shares that state with other players. Each frame Update reads the settings, resets the idle
 * timer when not in live gameplay or when input is seen, and once the timer passes AfkSeconds it
 * picks an expression index and forces it on the avatar's playerExpression object through
 * reflection. The afkSustaining flag marks the AFK phase. AFK changes reach AfkEyesNetworking
 * through SetBroadcast, and RefreshIfNeeded resends while the phase lasts.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AfkEyes
{
    public class AfkEyesBehavior : MonoBehaviour
    {
        /// <summary>
        /// Time.time of the last input, or of the last frame in which gameplay checks failed; AFK
        /// begins once now minus this reaches AfkSeconds.
        /// </summary>
        private float lastActivityTime;
        /// <summary>
        /// Cached detection result: -2 means not yet searched, -1 means searched with no match,
        /// otherwise the matching index. It is used only when the configured index is negative.
        /// </summary>
        private int closedEyesIndex = -2;
        /// <summary>
        /// Lower-case substrings checked against each expression name; the first expression
        /// containing any of them is chosen.
        /// </summary>
        private static readonly string[] ClosedNameHints = { "clos", "shut", "sleep" };

        /// <summary>
        /// Baseline for mouse movement; the first sample only sets it and is not counted as
        /// activity.
        /// </summary>
        private Vector3 lastMousePosition;
        private bool mouseInit;
        /// <summary>
        /// True while the closed-eyes override is being applied; cleared by every exit path that
        /// ends AFK.
        /// </summary>
        private bool afkSustaining;
        private bool loggedNames;
        private bool overrideMissingLogged;
        /// <summary>
        /// Last AFK state passed to the network, so only changes are sent.
        /// </summary>
        private bool broadcastAfk;

        private void Awake()
        {
            // Starting the timer here means AFK cannot begin until AfkSeconds after the component
            // is created.
            lastActivityTime = Time.time;
        }

        private void Update()
        {
            // Fallbacks for config entries that are not bound yet or throw when read; they match
            // the bound defaults.
            bool enabled = true;
            float afkSeconds = 60f;
            int configIndex = -1;
            try
            {
                if (ConfigSettings.Enabled != null) enabled = ConfigSettings.Enabled.Value;
                if (ConfigSettings.AfkSeconds != null) afkSeconds = ConfigSettings.AfkSeconds.Value;
                if (ConfigSettings.ClosedEyesIndex != null) configIndex = ConfigSettings.ClosedEyesIndex.Value;
            }
            catch { }

            // Turning the feature off while AFK also sends a non-AFK state to other players.
            if (!enabled)
            {
                SetBroadcast(false);
                afkSustaining = false;
                return;
            }

            float now = Time.time;

            // Resetting the timer in these cases means that returning to play starts a full
            // countdown instead of an instant AFK.
            if (!InGameplayLevel() || MenuOpen() || !LocalAvatarAlive(out PlayerAvatar avatar))
            {
                lastActivityTime = now;
                SetBroadcast(false);
                afkSustaining = false;
                return;
            }

            if (ActivityNow())
            {
                lastActivityTime = now;
            }

            // Example with AfkSeconds at 60 and the last input at t=100: every frame before t=160
            // takes this branch.
            if (now - lastActivityTime < afkSeconds)
            {
                SetBroadcast(false);
                afkSustaining = false;
                return;
            }

            object expression;
            try
            {
                // A failed or null read skips only this frame; afkSustaining keeps its value.
                expression = Traverse.Create(avatar).Field("playerExpression").GetValue();
            }
            catch
            {
                return;
            }
            if (expression == null) return;

            int index = ResolveIndex(expression, configIndex);
            // Negative means neither the config nor detection gave an index, so nothing is
            // applied.
            if (index < 0) return;

            if (!afkSustaining)
            {
                // If that expression is already active when AFK would begin, entry waits; the
                // check repeats every frame.
                if (IsExpressing(expression, index)) return;
                afkSustaining = true;
                SetBroadcast(true);
                Plugin.Log(PluginInfo.PLUGIN_NAME + ": AFK " + afkSeconds.ToString("F0") + "s, ojos cerrados (gesto " + index + ")");
            }

            AfkEyesNetworking.RefreshIfNeeded(sustaining: true);

            try
            {
                // Called on every AFK frame, not only on entry, so the override is renewed for as
                // long as afkSustaining holds. A failure is logged once and then ignored.
                Traverse.Create(expression).Method("OverrideExpressionSet", index, 100f).GetValue();
            }
            catch (System.Exception ex)
            {
                if (!overrideMissingLogged)
                {
                    overrideMissingLogged = true;
                    Plugin.Log(PluginInfo.PLUGIN_NAME + ": OverrideExpressionSet no disponible (" + ex.Message + ")");
                }
            }
        }

        private void SetBroadcast(bool afk)
        {
            // Update calls this every frame, so this check limits sending to one event per state
            // change.
            if (broadcastAfk == afk) return;
            broadcastAfk = afk;
            AfkEyesNetworking.BroadcastAfk(afk);
        }

        private int ResolveIndex(object expression, int configIndex)
        {
            // A configured index of 0 or more always wins. Otherwise the cached result is used, so
            // the expression list is scanned at most once per object.
            if (configIndex >= 0) return configIndex;
            if (closedEyesIndex != -2) return closedEyesIndex;

            try
            {
                IList items = Traverse.Create(expression).Field("expressions").GetValue() as IList;
                if (items != null)
                {
                    // Builds an index:name list for the no-match log. For example, names Happy and
                    // Sleepy give "0:Happy" and then a match at 1, because "sleepy" contains
                    // "sleep".
                    string dump = "";
                    for (int i = 0; i < items.Count; i++)
                    {
                        string name = Traverse.Create(items[i]).Field("expressionName").GetValue<string>() ?? "";
                        dump += (i > 0 ? ", " : "") + i + ":" + name;
                        string lower = name.ToLowerInvariant();
                        foreach (string hint in ClosedNameHints)
                        {
                            if (lower.Contains(hint))
                            {
                                closedEyesIndex = i;
                                Plugin.Log(PluginInfo.PLUGIN_NAME + ": gesto ojos cerrados = " + i + " (" + name + ")");
                                return closedEyesIndex;
                            }
                        }
                    }
                    if (!loggedNames)
                    {
                        loggedNames = true;
                        Plugin.Log(PluginInfo.PLUGIN_NAME + ": no se encontro gesto de ojos cerrados en [" + dump + "], fijar ClosedEyesIndex manual");
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (!loggedNames)
                {
                    loggedNames = true;
                    Plugin.Log(PluginInfo.PLUGIN_NAME + ": no se pudo leer expresiones (" + ex.Message + ")");
                }
            }
            // Reached both when nothing matched and when reading failed; caching -1 stops further
            // scans.
            closedEyesIndex = -1;
            return -1;
        }

        private static bool IsExpressing(object expression, int index)
        {
            try
            {
                IList items = Traverse.Create(expression).Field("expressions").GetValue() as IList;
                // An index out of range, a missing list or any reflection failure counts as not
                // expressing.
                if (items == null || index < 0 || index >= items.Count) return false;
                return Traverse.Create(items[index]).Field("isExpressing").GetValue<bool>();
            }
            catch { return false; }
        }

        private bool ActivityNow()
        {
            try
            {
                // Input.anyKey also covers held mouse buttons.
                if (Input.anyKey) return true;

                Vector3 mouse = Input.mousePosition;
                // The baseline moves only when a move is counted, so slow drift builds up against
                // it until the squared distance passes 0.5, which is about 0.71 pixels.
                if (!mouseInit)
                {
                    lastMousePosition = mouse;
                    mouseInit = true;
                }
                else if ((mouse - lastMousePosition).sqrMagnitude > 0.5f)
                {
                    lastMousePosition = mouse;
                    return true;
                }

                Vector2 scroll = Input.mouseScrollDelta;
                // Scroll counts as activity when the summed absolute components exceed 0.01.
                if (Mathf.Abs(scroll.x) + Mathf.Abs(scroll.y) > 0.01f) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True only after level generation, with a current level that has enemies.
        /// AfkEyesNetworking also uses this check before showing labels.
        /// </summary>
        internal static bool InGameplayLevel()
        {
            try
            {
                if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return false;
                RunManager run = RunManager.instance;
                if (run == null || run.levelCurrent == null) return false;
                return run.levelCurrent.HasEnemies;
            }
            catch { return false; }
        }

        private static bool MenuOpen()
        {
            try
            {
                MenuManager menu = MenuManager.instance;
                if (menu == null) return false;
                // Any non-null current menu page counts as an open menu.
                return Traverse.Create(menu).Field("currentMenuPage").GetValue() != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// The avatar is cleared when it is missing or not local, but kept when it is disabled or
        /// dead. The caller never uses it after a false result.
        /// </summary>
        private static bool LocalAvatarAlive(out PlayerAvatar avatar)
        {
            avatar = null;
            try
            {
                avatar = PlayerAvatar.instance;
                if (avatar == null) { avatar = null; return false; }
                Traverse t = Traverse.Create(avatar);
                if (!t.Field("isLocal").GetValue<bool>()) { avatar = null; return false; }
                if (t.Field("isDisabled").GetValue<bool>()) return false;
                if (t.Field("deadSet").GetValue<bool>()) return false;
                return true;
            }
            catch { avatar = null; return false; }
        }
    }
}
