/*
 * Hides UI pieces that other mods build around characters in a carry pair: every Rider, and also
 * the local Rider's Carrier. Every 0.25 unscaled seconds, Rescan searches all root canvases for
 * behaviours from neither the game's assembly nor this one that hold a Character field pointing at
 * one of those characters. BarHiding picks the objects to hide, and the game's own HUD is then
 * removed from that pick. Each hidden object gets a HiddenBar that forces it invisible every
 * LateUpdate and restores its earlier state when released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BetterCoop.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Features
{
    internal sealed class RiderBarsKeeper : MonoBehaviour
    {
        private const float ScanSeconds = 0.25f;

        /// <summary>
        /// Behaviours from these two assemblies are skipped, so only other mods' UI is considered.
        /// </summary>
        private static readonly Assembly GameAssembly = typeof(Character).Assembly;
        private static readonly Assembly OwnAssembly = typeof(RiderBarsKeeper).Assembly;
        /// <summary>
        /// Cache of Character-typed instance fields for each behaviour type. A type whose
        /// reflection fails is cached with no fields, so it is not retried.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> CharacterFields = new Dictionary<Type, FieldInfo[]>();

        private float nextScan;
        /// <summary>
        /// Keyed by GameObject; keys destroyed by Unity compare equal to null and are dropped at
        /// the next rescan.
        /// </summary>
        private readonly Dictionary<GameObject, HiddenBar> hidden = new Dictionary<GameObject, HiddenBar>();

        private void LateUpdate()
        {
            try
            {
                Tick();
            }
            catch (Exception fault)
            {
                Guard.Report("RiderBarsKeeper.LateUpdate", fault);
            }
        }

        private void Tick()
        {
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + ScanSeconds;
                Rescan();
            }
            // Hold is reapplied every frame, which undoes any change other code makes to the group
            // or layout between scans.
            foreach (var bar in hidden)
            {
                if (bar.Key != null)
                {
                    bar.Value.Hold();
                }
            }
        }

        private void Rescan()
        {
            var tracked = CharactersToHide();
            // With no characters to track, the empty set releases every hidden bar. BarHiding gets
            // the pieces, a membership test, and a test for a piece lying strictly inside another.
            var shouldHide = tracked.Count == 0
                ? new HashSet<GameObject>()
                : BarHiding.Pick(FindPieces(), tracked.Contains, (piece, outer) => piece != outer && piece.transform.IsChildOf(outer.transform));
            shouldHide.RemoveWhere(IsGameHud);

            // Keys are copied with ToList so entries can be removed inside the loop.
            foreach (var bar in hidden.Keys.ToList())
            {
                if (bar == null)
                {
                    hidden.Remove(bar);
                }
                else if (!shouldHide.Contains(bar))
                {
                    Plugin.Verbose($"Showing another mod's bar {bar.name} again.");
                    hidden[bar].Release();
                    hidden.Remove(bar);
                }
            }
            foreach (var bar in shouldHide)
            {
                if (!hidden.ContainsKey(bar))
                {
                    Plugin.Verbose($"Hiding another mod's bar {bar.name} for a Rider's Pair.");
                    hidden[bar] = new HiddenBar(bar);
                }
            }
        }

        /// <summary>
        /// Collects every Rider that resolves to a character, and adds the Carrier only when the
        /// local player is a Rider.
        /// </summary>
        private static HashSet<Character> CharactersToHide()
        {
            var tracked = new HashSet<Character>();
            foreach (var pair in PairRoster.Pairs)
            {
                if (PairRoster.TryGetCharacter(pair.Rider, out var rider))
                {
                    tracked.Add(rider);
                }
            }
            var local = Character.localCharacter;
            if (PairRoster.RoleOf(local) == PairRole.Rider && PairRoster.TryGetPartner(local, out var carrier))
            {
                tracked.Add(carrier);
            }
            return tracked;
        }

        private static List<(GameObject Piece, Character Tracked)> FindPieces()
        {
            // Canvases are reduced to distinct root canvases first, so a nested canvas is not
            // searched twice; inactive children are included.
            var roots = new HashSet<Canvas>();
            foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (canvas != null && canvas.rootCanvas != null)
                {
                    roots.Add(canvas.rootCanvas);
                }
            }

            var pieces = new List<(GameObject, Character)>();
            foreach (var root in roots)
            {
                foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null)
                    {
                        continue;
                    }
                    var type = behaviour.GetType();
                    if (type.Assembly == GameAssembly || type.Assembly == OwnAssembly)
                    {
                        continue;
                    }
                    foreach (var field in FieldsOf(type))
                    {
                        // A behaviour adds one entry for each set Character field, so the same
                        // object can appear several times with different characters.
                        if (field.GetValue(behaviour) is Character tracked && tracked != null)
                        {
                            pieces.Add((behaviour.gameObject, tracked));
                        }
                    }
                }
            }
            return pieces;
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (CharacterFields.TryGetValue(type, out var cached))
            {
                return cached;
            }

            var fields = new List<FieldInfo>();
            try
            {
                // Walks from the type up to, but not including, MonoBehaviour. DeclaredOnly on
                // each level reads inherited private fields once each.
                for (var level = type; level != null && level != typeof(MonoBehaviour); level = level.BaseType)
                {
                    fields.AddRange(level.GetFields(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(field => typeof(Character).IsAssignableFrom(field.FieldType)));
                }
            }
            catch (Exception fault)
            {
                Plugin.Verbose($"Skipping {type.FullName} in the bar search: {fault.Message}");
                fields.Clear();
            }

            return CharacterFields[type] = fields.ToArray();
        }

        /// <summary>
        /// Counts as game HUD any object with a Character, the GUIManager object itself, or
        /// anything that contains or lies inside the GUIManager's bar. With no GUIManager, only the
        /// Character check applies.
        /// </summary>
        private static bool IsGameHud(GameObject piece)
        {
            if (piece.GetComponent<Character>() != null)
            {
                return true;
            }
            var gui = GUIManager.instance;
            if (gui == null)
            {
                return false;
            }
            if (piece == gui.gameObject)
            {
                return true;
            }
            var bar = gui.bar != null ? gui.bar.transform : null;
            return bar != null && (bar.IsChildOf(piece.transform) || piece.transform.IsChildOf(bar));
        }

        /// <summary>
        /// Records the CanvasGroup and LayoutElement state before hiding. Components it had to add
        /// are flagged, so Release destroys them instead of restoring values.
        /// </summary>
        private sealed class HiddenBar
        {
            private readonly CanvasGroup group;
            private readonly bool addedGroup;
            private readonly float alpha;
            private readonly bool interactable;
            private readonly bool blocksRaycasts;

            private readonly LayoutElement layout;
            private readonly bool addedLayout;
            private readonly bool ignoreLayout;

            public HiddenBar(GameObject bar)
            {
                var existing = bar.GetComponent<CanvasGroup>();
                addedGroup = existing == null;
                group = addedGroup ? bar.AddComponent<CanvasGroup>() : existing;
                alpha = group.alpha;
                interactable = group.interactable;
                blocksRaycasts = group.blocksRaycasts;

                var layout = bar.GetComponent<LayoutElement>();
                addedLayout = layout == null;
                this.layout = addedLayout ? bar.AddComponent<LayoutElement>() : layout;
                // Turning ignoreLayout on lets layout groups close the gap the hidden bar would
                // leave.
                ignoreLayout = this.layout.ignoreLayout;

                Hold();
            }

            public void Hold()
            {
                // The null checks cover components destroyed while the bar was hidden.
                if (group != null)
                {
                    group.alpha = 0f;
                    group.interactable = false;
                    group.blocksRaycasts = false;
                }
                if (layout != null)
                {
                    layout.ignoreLayout = true;
                }
            }

            /// <summary>
            /// Release restores only what this record changed. An added component is removed, and
            /// an existing one gets its saved alpha, interaction, raycast and layout settings back.
            /// </summary>
            public void Release()
            {
                if (group != null)
                {
                    if (addedGroup)
                    {
                        Destroy(group);
                    }
                    else
                    {
                        group.alpha = alpha;
                        group.interactable = interactable;
                        group.blocksRaycasts = blocksRaycasts;
                    }
                }
                if (layout != null)
                {
                    if (addedLayout)
                    {
                        Destroy(layout);
                    }
                    else
                    {
                        layout.ignoreLayout = ignoreLayout;
                    }
                }
            }
        }
    }
}
