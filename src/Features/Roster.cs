/*
 * Adds a Roster entry to the pause menu each time its main page starts. AddMenu needs both the
 * page handler and its Controls page, then has AddButton clone the Settings button one row below
 * Resume. The Roster page itself is built on first click. DevHooks receives the same AddButton, so
 * further buttons are placed the same way.
 */
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Net;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace BetterCoop.Features;

// One button in the pause menu, built by copying the game's own Settings button and placed one row
// below Resume, so every theme colours it.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class Roster
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PauseMenuMainPage), nameof(PauseMenuMainPage.Start))]
    private static void AddMenu(PauseMenuMainPage __instance)
    {
        // Without either the handler or the Controls page the menu is left unchanged, because
        // PaperPage.Create needs both.
        UIPageHandler pages = __instance.GetComponentInParent<UIPageHandler>(true);
        PauseMenuControlsPage controls = pages != null ? pages.GetComponentInChildren<PauseMenuControlsPage>(true) : null;
        if (pages == null || controls == null)
        {
            Plugin.Log.LogWarning("The pause menu has no Controls page to build the Roster from.");
            return;
        }
        Button template = __instance.m_settingsButton;
        RosterPage page = null;
        // The `page ??=` in the click action builds the page on the first click only; later clicks
        // reopen that same page.
        Button button = AddButton(__instance, Strings.Roster,
            () => (page ??= PaperPage.Create<RosterPage>(pages, controls, template, __instance, () => Strings.Roster)).Open(),
            __instance.m_resumeButton);
        DevHooks.PauseMenu(__instance, pages, controls, button, (label, open, after) => AddButton(__instance, label, open, after));
    }

    // A button one row below `after`, cloned off the game's own Settings button so every theme
    // colours it.
    private static Button AddButton(PauseMenuMainPage menu, string label, System.Action open, Button after)
    {
        Button prototype = menu.m_settingsButton;
        Transform parent = prototype.transform.parent;

        Button button = PaperList.CloneButton(prototype, parent, "BetterCoop.MenuButton." + label, open);
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            // The label is upper-cased only when the current language supports all caps.
            text.text = LocalizedText.languageSupportsAllCaps ? label.ToUpperInvariant() : label;
        }
        GameObject slot = button.gameObject;

        if (parent.GetComponent<LayoutGroup>() != null)
        {
            // With a layout group, the sibling index just after `after` decides where the button
            // goes, and the layout places it.
            slot.transform.SetSiblingIndex(after.transform.GetSiblingIndex() + 1);
            Plugin.Verbose($"Added {label} to the pause menu's layout.");
            return button; // a layout column puts it where it asked to go
        }

        float step = 60f; // plain rects: place it a row below the lowest one
        // Only buttons under the same parent count, and never the new one. Sorting highest y first
        // makes column[^1] the lowest button.
        System.Collections.Generic.List<RectTransform> column = new[]
            {
                menu.m_resumeButton, menu.m_settingsButton, menu.m_accoladesButton,
                menu.m_controllsButton, menu.m_inviteButton, menu.m_quitButton, after,
            }
            .Where(candidate => candidate != null && candidate != button && candidate.transform.parent == parent)
            .Select(candidate => (RectTransform)candidate.transform)
            .Distinct()
            .OrderByDescending(rect => rect.anchoredPosition.y)
            .ToList();
        if (column.Count > 1)
        {
            // The row step is the gap between the two highest buttons: y 100 and 40 give 60, so a
            // lowest button at -200 puts the new one at -260.
            step = column[0].anchoredPosition.y - column[1].anchoredPosition.y;
        }

        RectTransform rect = (RectTransform)slot.transform;
        // If no button shares the parent, the clone moves one default step down from where it was
        // created.
        rect.anchoredPosition = column.Count > 0 ? column[^1].anchoredPosition - new Vector2(0f, step) : rect.anchoredPosition - new Vector2(0f, step);
        Plugin.Verbose($"Added {label} to the pause menu {step:F0} below its last button.");
        return button;
    }
}
