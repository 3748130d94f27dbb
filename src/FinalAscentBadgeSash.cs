/*
 * Adds a two-tab switch to the pause menu's awards page so its badge slots show either the game's
 * own badges or the TFA badges. Build runs once per page: it finds the badge menu, badge manager
 * and slot cells, adds a FinalAscentBadgeSlot mark to each slot, and attaches a Driver that holds
 * every reference. Clicking a tab calls Driver.Show, which stores the choice in
 * FinalAscentBadges.WearTfa, publishes it, toggles the layout grids and re-inits each slot. While
 * TFA is on, Driver.LateUpdate lays the slots out by hand after each Arrange and writes the sash
 * colour, won count and title every frame. Restore puts the game's values back. Dump and Walk log
 * a bounded view of the page hierarchy, once per label.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace TrueFinalAscent;

// Switch on the awards page between the game's own badge board and the TFA board.
// While the TFA board is shown, the menu's title, won count and sash are written
// from here; switching back restores what the menu had.
internal static class FinalAscentBadgeSash
{
    /// <summary>
    /// Labels already logged. Dump tests the result of Add, so each label prints at most once while
    /// this static set lives.
    /// </summary>
    private static readonly HashSet<string> Dumped = new();
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Resolved by name through AccessTools. Chosen checks it for null and invokes it as a static
    /// method with the local player.
    /// </summary>
    private static readonly MethodInfo DataOf =
        AccessTools.Method(typeof(CharacterCustomization), "GetCustomizationData");

    /// <summary>
    /// Mirrors FinalAscentBadges.WearTfa, so the board choice outlives this page, and Build reopens
    /// the board last picked.
    /// </summary>
    internal static bool Tfa
    {
        get => FinalAscentBadges.WearTfa;
        set => FinalAscentBadges.WearTfa = value;
    }

    internal static void Build(PauseMenuAccoladesPage page)
    {
        // A Driver on the page means it is already built, so a second call adds no second set of
        // tabs or marks.
        if (page == null || page.GetComponent<Driver>() != null)
        {
            return;
        }

        Dump(page.transform, "Auszeichnungen-Seite");

        PauseBadgesMenu menu = page.GetComponentInChildren<PauseBadgesMenu>(true);
        BadgeManager grid = page.GetComponentInChildren<BadgeManager>(true);
        BadgeUI[] standing = grid != null ? grid.GetComponentsInChildren<BadgeUI>(true) : Array.Empty<BadgeUI>();
        // Tab and LateUpdate dereference backButton and scoutTitleText. If any part is missing,
        // the page is left untouched and only a warning is logged.
        if (menu == null || grid == null || standing.Length == 0 || page.backButton == null || menu.scoutTitleText == null)
        {
            Plugin.Log.LogWarning($"{Tag} TFA sash: page built differently than expected (Menu {menu != null}, " +
                                  $"Manager {grid != null}, Slots {standing.Length}) - no switch.");
            return;
        }

        // One mark per slot, the badges in order.
        FinalAscentBadgeSlot[] marks = new FinalAscentBadgeSlot[standing.Length];
        for (int i = 0; i < standing.Length; i++)
        {
            // Marks pair with slots by index. Slots past the end of the badge list get a mark with
            // null Data.
            marks[i] = standing[i].gameObject.AddComponent<FinalAscentBadgeSlot>();
            marks[i].Data = i < FinalAscentBadges.All.Length ? FinalAscentBadges.All[i].Data : null;
        }

        // Badges without a slot are never shown. Place also lays out only the smaller of the two
        // counts.
        if (FinalAscentBadges.All.Length > standing.Length)
        {
            Plugin.Log.LogWarning($"{Tag} TFA sash: {FinalAscentBadges.All.Length} badges, only {standing.Length} slots.");
        }

        Driver driver = page.gameObject.AddComponent<Driver>();
        driver.Menu = menu;
        driver.Manager = grid;
        driver.Slots = standing;
        driver.Marks = marks;
        driver.Band = (RectTransform)grid.transform;
        driver.Grids = grid.GetComponentsInChildren<GridLayoutGroup>(true);
        // Tabs take the banner image's colour when the banner has an Image; otherwise Picked keeps
        // its default orange.
        if (menu.scoutTitleText.transform.parent is RectTransform peaksBar &&
            peaksBar.GetComponent<Image>() is Image tint)
        {
            driver.Picked = tint.color;
        }

        Sashes();

        driver.PeakTab = Tab(page.backButton, menu.scoutTitleText.transform.parent as RectTransform, false,
            FinalAscentText.Get("badge.sash.tab.peak"), () => driver.Show(false));
        driver.TfaTab = Tab(page.backButton, menu.scoutTitleText.transform.parent as RectTransform, true,
            FinalAscentText.Get("badge.sash.tab.tfa"), () => driver.Show(true));
        // Applies the stored board at once, which sets the grids, the slot marks and the tab
        // tints.
        driver.Show(Tfa);
        Plugin.Log.LogInfo($"{Tag} TFA sash: switch on the awards page ({standing.Length} slots, " +
                           $"{FinalAscentBadges.All.Length} badges).");
    }

    // A tab built from a copy of the page's Back button, placed beside the banner
    // (left for the PEAK board, right for the TFA board), or next to the Back
    // button when there is no banner.
    private static Button Tab(Button template, RectTransform banner, bool right, string caption, Action click)
    {
        // Without a banner the copy is parented beside the Back button, which the else branch
        // below relies on.
        Transform host = banner != null ? banner : template.transform.parent;
        GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, host, false);
        copy.name = right ? "FA_TabTfa" : "FA_TabPeak";
        // The copied LocalizedText would rewrite the caption back to the Back label.
        foreach (LocalizedText localized in copy.GetComponentsInChildren<LocalizedText>(true))
        {
            UnityEngine.Object.DestroyImmediate(localized);
        }

        foreach (TMP_Text label in copy.GetComponentsInChildren<TMP_Text>(true))
        {
            label.text = caption;
        }

        Button tab = copy.GetComponent<Button>();
        // A fresh event drops the listeners copied from the Back button, so a tab click runs only
        // its own action.
        tab.onClick = new Button.ButtonClickedEvent();
        tab.onClick.AddListener(() => click());

        RectTransform node = (RectTransform)copy.transform;
        Vector2 size = ((RectTransform)template.transform).rect.size;
        if (banner != null)
        {
            // Anchored at the middle of the banner's left or right edge, with the pivot on the
            // opposite side, so each tab sits outside the banner with a 24-unit gap.
            node.anchorMax = node.anchorMin = new Vector2(right ? 1f : 0f, 0.5f);
            node.pivot = new Vector2(right ? 0f : 1f, 0.5f);
            node.anchoredPosition = new Vector2(right ? 24f : -24f, 0f);
        }
        else
        {
            RectTransform back = (RectTransform)template.transform;
            // Shifted by one button width plus 40. For a 160-wide Back button, the tabs sit 200
            // units to its left and right.
            node.anchoredPosition = back.anchoredPosition + new Vector2((right ? 1f : -1f) * (size.x + 40f), 0f);
        }

        node.sizeDelta = size;
        node.localScale = Vector3.one;
        return tab;
    }

    /// <summary>
    /// Gives the local player's currentSash index, or -1 when there is no player, the method was
    /// not found, the result is not CharacterCustomizationData, or the call throws.
    /// </summary>
    internal static int Chosen()
    {
        try
        {
            Photon.Realtime.Player? me = PhotonNetwork.LocalPlayer;
            return me != null && DataOf != null &&
                   DataOf.Invoke(null, new object[] { me }) is CharacterCustomizationData data
                ? data.currentSash
                : -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    private static void Sashes()
    {
        // Logs the game's sash list with the current choice, so the sash indices used by
        // ChosenSash can be checked in the log.
        CustomizationOption[] all = Singleton<Customization>.Instance != null ? Singleton<Customization>.Instance.sashes : null;
        if (all == null)
        {
            return;
        }

        StringBuilder text = new();
        for (int i = 0; i < all.Length; i++)
        {
            CustomizationOption entry = all[i];
            if (entry != null)
            {
                // The required ascent is printed only when requiresAscent is set; otherwise a dash
                // is printed.
                text.Append($"\n  {i}: {entry.name} color {entry.color} ascent " +
                            $"{(entry.requiresAscent ? entry.requiredAscent.ToString() : "-")}");
            }
        }

        Plugin.Log.LogInfo($"{Tag} Sashes (chosen {Chosen()}):{text}");
    }

    // Logs the hierarchy under a node once per label.
    internal static void Dump(Transform? root, string label)
    {
        if (root == null || !Dumped.Add(label))
        {
            return;
        }

        StringBuilder text = new();
        int budget = 0;
        // The budget is shared by reference across the whole recursion, so it caps the total
        // number of nodes, not the nodes per branch.
        Walk(root, 0, text, ref budget);
        Plugin.Log.LogInfo($"{Tag} {label}:\n{text}");
    }

    private static void Walk(Transform node, int depth, StringBuilder lines, ref int count)
    {
        // Stops after 140 nodes in all, and below depth 7 with the root at depth 0.
        if (count >= 140 || depth > 7)
        {
            return;
        }

        count++;
        StringBuilder parts = new();
        foreach (Component part in node.GetComponents<Component>())
        {
            if (part != null && part is not Transform)
            {
                parts.Append(part.GetType().Name).Append(' ');
            }
        }

        // Only RectTransforms get a position and size suffix.
        string spot = node is RectTransform rect
            ? $" pos {rect.anchoredPosition} size {rect.rect.size}"
            : "";
        lines.Append(' ', depth * 2)
            .Append(node.name)
            .Append(node.gameObject.activeSelf ? "" : " (off)")
            .Append(" [").Append(parts.ToString().TrimEnd()).Append(']')
            .Append(spot)
            .Append('\n');

        // The slot cells all look alike; only the first two are walked.
        int slots = 0;
        foreach (Transform child in node)
        {
            // The && short-circuits, so only children with a BadgeUI advance the counter. Other
            // children are always walked.
            if (child.GetComponent<BadgeUI>() != null && ++slots > 2)
            {
                continue;
            }

            Walk(child, depth + 1, lines, ref count);
        }
    }

    /// <summary>
    /// Lives on the page object and owns the switch's state. Show changes the board, and LateUpdate
    /// keeps the TFA view written each frame.
    /// </summary>
    private sealed class Driver : MonoBehaviour
    {
        internal PauseBadgesMenu Menu = null!;
        internal BadgeManager Manager = null!;
        internal BadgeUI[] Slots = null!;
        internal FinalAscentBadgeSlot[] Marks = null!;
        internal Button PeakTab = null!;
        internal Button TfaTab = null!;
        internal RectTransform Band = null!;
        internal GridLayoutGroup[] Grids = Array.Empty<GridLayoutGroup>();
        internal Color Picked = new(0.93f, 0.42f, 0.13f, 1f);
        /// <summary>
        /// Menu texts saved just before they are overwritten. Null means there is nothing to
        /// restore.
        /// </summary>
        private string? _peaksText;
        private string? _titleText;
        /// <summary>
        /// False makes the next TFA LateUpdate run Place. Arrange clears it on every switch.
        /// </summary>
        private bool _arranged;

        private static readonly Color Idle = new(0.27f, 0.29f, 0.35f, 1f);
        private static readonly Color IdleInk = new(0.78f, 0.80f, 0.86f, 1f);

        // Gap between cells as a share of a cell, margin against the band's edges,
        // largest cell side and most rows tried.
        private const float Gap = 0.12f;
        private const float Margin = 18f;
        private const float MaxCell = 120f;
        private const int MaxRows = 4;

        internal void Show(bool tfa)
        {
            // The choice is stored and published before the slots re-init, so the rest of Show
            // already sees the new state.
            FinalAscentBadgeSash.Tfa = tfa;
            FinalAscentBadgeWear.Publish();

            Arrange(tfa);
            for (int i = 0; i < Slots.Length; i++)
            {
                if (Slots[i] == null)
                {
                    continue;
                }

                // Init always gets the game's own badge data for index i; the mark's On flag is
                // what carries the board choice.
                Marks[i].On = tfa;
                BadgeData raw = Manager.badgeData != null && i < Manager.badgeData.Length ? Manager.badgeData[i] : null;
                Slots[i].Init(raw, false);
            }

            if (!tfa)
            {
                Restore();
            }

            Tint(PeakTab, !tfa);
            Tint(TfaTab, tfa);
            // Clears any selection made on the other board.
            Manager.selectedBadge = null;
        }

        // On the TFA board the game's grids are switched off and the slots placed
        // by hand; back on the PEAK board the grids are enabled and rebuilt.
        private void Arrange(bool tfa)
        {
            foreach (GridLayoutGroup grid in Grids)
            {
                if (grid != null)
                {
                    grid.enabled = !tfa;
                    if (!tfa)
                    {
                        // Re-enabled grids are marked for rebuild so they reposition the slots
                        // that Place moved by hand.
                        LayoutRebuilder.MarkLayoutForRebuild((RectTransform)grid.transform);
                    }
                }
            }

            _arranged = false;
        }

        private void Tint(Button? tab, bool active)
        {
            if (tab == null)
            {
                return;
            }

            if (tab.targetGraphic != null)
            {
                tab.targetGraphic.color = active ? Picked : Idle;
            }

            foreach (TMP_Text label in tab.GetComponentsInChildren<TMP_Text>(true))
            {
                label.color = active ? Color.white : IdleInk;
            }
        }

        /// <summary>
        /// Maps the chosen sash to an ascent colour, with galaxy set only for the last ascent
        /// entry. It returns false, leaving white and no galaxy, when there is no choice or no
        /// ascent list.
        /// </summary>
        private bool ChosenSash(out Color color, out bool galaxy)
        {
            color = Color.white;
            galaxy = false;
            int rank = FinalAscentBadgeSash.Chosen();
            if (rank < 0 || Menu.ascentData == null || Menu.ascentData.ascents == null ||
                Menu.ascentData.ascents.Count == 0)
            {
                return false;
            }

            int last = Menu.ascentData.ascents.Count - 1;
            // The sash index is offset by one and clamped. With 10 ascents, sash 2 gives entry 3,
            // and sash 9 gives entry 10, clamped to 9, the last entry, so galaxy turns on.
            int entry = Mathf.Clamp(rank + 1, 0, last);
            color = Menu.ascentData.ascents[entry].color;
            galaxy = entry == last;
            return true;
        }

        private void LateUpdate()
        {
            if (!FinalAscentBadgeSash.Tfa || Menu == null)
            {
                return;
            }

            if (!_arranged)
            {
                Place();
            }

            // Each value is written only when it differs, so an unchanged menu is not rewritten
            // every frame.
            if (ChosenSash(out Color colour, out bool galaxy))
            {
                if (Menu.badgeSashImage != null && Menu.badgeSashImage.color != colour)
                {
                    Menu.badgeSashImage.color = colour;
                }

                if (Menu.galaxySash != null && Menu.galaxySash.gameObject.activeSelf != galaxy)
                {
                    Menu.galaxySash.gameObject.SetActive(galaxy);
                }
            }

            // Only badges that pass Counts enter the total; won counts the owned ones among them.
            int won = 0;
            int all = 0;
            foreach (FinalAscentBadge badge in FinalAscentBadges.All)
            {
                if (FinalAscentBadges.Counts(badge))
                {
                    all++;
                    if (FinalAscentBadges.Owned(badge))
                    {
                        won++;
                    }
                }
            }

            string count = FinalAscentText.Format("badge.sash.count", won, all);
            // The old text is captured only on a frame where it differs from ours, so _peaksText
            // keeps the menu's own text rather than the count.
            if (Menu.peaksSummitedText != null && Menu.peaksSummitedText.text != count)
            {
                _peaksText = Menu.peaksSummitedText.text;
                Menu.peaksSummitedText.text = count;
            }

            string title = FinalAscentText.Get("badge.sash.title");
            if (Menu.scoutTitleText.text != title)
            {
                _titleText = Menu.scoutTitleText.text;
                Menu.scoutTitleText.text = title;
            }
        }

        // Picks the row count giving the largest cell within the band, then lays
        // the slots out centred row by row.
        private void Place()
        {
            // Laid out over the narrower of the widest grid and the band, falling back to the band
            // width when no grid has width.
            int badges = Mathf.Min(FinalAscentBadges.All.Length, Slots.Length);
            float width = 0f;
            foreach (GridLayoutGroup grid in Grids)
            {
                if (grid != null)
                {
                    width = Mathf.Max(width, ((RectTransform)grid.transform).rect.width);
                }
            }

            Rect band = Band.rect;
            width = Mathf.Min(width > 0f ? width : band.width, band.width);
            float height = band.height - 2f * Margin;
            if (badges == 0 || width <= 0f || height <= 0f)
            {
                return;
            }

            // Example: 10 badges in width 600 and height 300. One row gives min(600/11.08, 300) =
            // 54.2. Two rows give min(600/5.48, 300/2.12) = 109.5. Three rows give min(600/4.36,
            // 300/3.24) = 92.6. Four rows give 68.8. So two rows win, with cell 109.5. The
            // comparison is strict, so ties keep fewer rows. MaxCell caps any cell at 120.
            int rows = 1;
            float cell = 0f;
            for (int r = 1; r <= MaxRows; r++)
            {
                int side = Mathf.CeilToInt(badges / (float)r);
                float candidate = Mathf.Min(width / (side + (side - 1) * Gap), height / (r + (r - 1) * Gap),
                    MaxCell);
                if (candidate > cell)
                {
                    cell = candidate;
                    rows = r;
                }
            }

            float across = cell * (1f + Gap);
            int placed = 0;
            for (int row = 0; row < rows; row++)
            {
                // Leftover badges go to the earliest rows: 10 badges over 3 rows give 4, 3, 3.
                int inRow = badges / rows + (row < badges % rows ? 1 : 0);
                // Rows step down by cell plus gap, centred vertically on the band, with the first
                // row on top.
                float onBand = band.center.y + (rows - 1) / 2f * across - row * across;
                for (int col = 0; col < inRow; col++)
                {
                    // Slots are filled in order, so slot placed holds badge placed. Each row is
                    // centred horizontally on the band.
                    Put(Slots[placed],
                        new Vector2(band.center.x + (col - (inRow - 1) / 2f) * across, onBand),
                        cell);
                    placed++;
                }
            }

            _arranged = true;
        }

        // Centres one slot on `onBand` (in the band's own coordinates).
        private void Put(BadgeUI slot, Vector2 onBand, float cell)
        {
            if (slot == null)
            {
                return;
            }

            RectTransform rect = (RectTransform)slot.transform;
            RectTransform parent = (RectTransform)rect.parent;
            // Converts the point from band space through world space into the slot parent's space.
            Vector2 inside = parent.InverseTransformPoint(Band.TransformPoint(onBand));
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(cell, cell);
            // With centre anchors, anchoredPosition counts from the parent's rect centre. The
            // pivot term moves the slot so its centre, not its pivot, lands on the point.
            rect.anchoredPosition = inside - parent.rect.center + (rect.pivot - new Vector2(0.5f, 0.5f)) * cell;
        }

        private void Restore()
        {
            if (Menu == null)
            {
                return;
            }

            AchievementManager? achievements = Singleton<AchievementManager>.Instance;
            if (achievements != null && Menu.ascentData != null && Menu.badgeSashImage != null)
            {
                // Uses the same one-step offset as ChosenSash. Out-of-range results leave the
                // colour as it is.
                int wear = achievements.GetMaxAscent() + 1;
                if (wear >= 0 && wear < Menu.ascentData.ascents.Count)
                {
                    Menu.badgeSashImage.color = Menu.ascentData.ascents[wear].color;
                }

                if (Menu.galaxySash != null)
                {
                    // Galaxy is shown only when GetMaxAscent returns 9.
                    Menu.galaxySash.gameObject.SetActive(achievements.GetMaxAscent() == 9);
                }
            }

            // Saved texts are cleared after use, so a later Restore does not write stale values.
            if (_peaksText != null && Menu.peaksSummitedText != null)
            {
                Menu.peaksSummitedText.text = _peaksText;
                _peaksText = null;
            }

            if (_titleText != null)
            {
                Menu.scoutTitleText.text = _titleText;
                _titleText = null;
            }
        }
    }
}
