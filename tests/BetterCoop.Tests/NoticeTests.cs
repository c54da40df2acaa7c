/*
 * Checks the on-screen notices and the pair letter. CoopNotice shows each notice as a NoticeSlip
 * and writes it to the log, and the slip chimes with the connection log's join and leave sounds.
 * The tests read texts, anchored positions and played sounds after timed Host.Run calls. The pair
 * letter follows the roster through a forming pair, a campfire shuffle and a role swap. Its photos
 * are RenderTextures named BetterCoop.Photo, which appear as looks become usable and are released
 * when a player leaves.
 */
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using BetterCoop.Ui;
using BetterCoop.Ui.Notices;
using BetterCoop.Ui.Paper;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Tests;

public class NoticeTests : PluginTest
{
    [Fact]
    public void Notices_slide_in_at_the_top_left_print_chime_and_leave()
    {
        Start();
        var log = Object.FindAnyObjectByType<PlayerConnectionLog>();
        // Info, Show with Memo and From with Tag make telegram, memo and tag slips; one frame is
        // enough for all three to exist.
        CoopNotice.Info("Scout 2 carries Scout 3.");
        CoopNotice.Show(NoticeKind.Memo, "A memo.");
        CoopNotice.From(2, NoticeKind.Tag, "A tag.");
        Host.Run(Host.Frame);

        var slips = Slips();
        Assert.Equal(new[] { NoticeKind.Telegram, NoticeKind.Memo, NoticeKind.Tag }.Select(Strings.NoticeHeading), slips.Select(s => Text(s, "Heading")));
        Assert.Equal(new[] { "Scout 2 carries Scout 3.", "A memo.", "A tag." }, slips.Select(s => Text(s, "Words")));
        // The first two slips rest at y -120 and about -245.2, rounded to tenths so float noise
        // cannot fail the check.
        Assert.Equal(new[] { -120f, -245.2f }, slips.Take(2).Select(s => Mathf.Round(Place(s).y * 10f) / 10f));
        // Just after appearing, each slip is still sliding in from the left, between -512 and 29;
        // half a second later all rest at x 30.
        Assert.All(slips, s => Assert.InRange(Place(s).x, -512f, 29f));
        // Only the first slip is typed out; the later ones carry DittoCopy.
        Assert.NotNull(slips[0].GetComponentInChildren<Typewritten>());
        Assert.All(slips.Skip(1), s => Assert.NotNull(s.GetComponent<DittoCopy>()));
        Host.Run(0.5f);
        Assert.All(slips, s => Assert.Equal(30f, Place(s).x));

        // A fourth makes the oldest leave.
        CoopNotice.Warning("A caution.");
        Host.Run(0.5f);
        Assert.Equal(new[] { "A memo.", "A tag.", "A caution." }, Slips().Select(s => Text(s, "Words")));
        Assert.Contains(Strings.CautionStamp, Slips()[2].GetComponentsInChildren<TMP_Text>().Select(t => t.text));
        // Each of the first three slips chimes with the join sound, and the caution chimes with
        // the leave sound.
        Assert.Equal(new[] { log.sfxJoin, log.sfxJoin, log.sfxJoin, log.sfxLeave }, Chimes(log));

        // A caution's lifetime depends on its kind and its text length; half a second past it, no
        // slip is left.
        Host.Run(NoticeTiming.Seconds(NoticeKind.Caution, "A caution.".Length) + 0.5f);
        Assert.Empty(Slips());
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void A_repeated_notice_and_a_busy_player_are_held_back()
    {
        Start();
        // Repeated text is held back, and Scout 2's fourth tag is dropped, while Scout 3's tags
        // are counted apart.
        CoopNotice.Info("Again.");
        CoopNotice.Info("Again.");
        for (int i = 1; i <= 4; i++) CoopNotice.From(2, NoticeKind.Tag, $"Scout 2 offers {i}.");
        CoopNotice.From(3, NoticeKind.Tag, "Scout 3 offers 1.");

        Assert.Single(Log.Split('\n'), line => line.Contains("[Notice] Again."));
        Assert.Contains("[Notice] Scout 2 offers 3.", Log);
        Assert.DoesNotContain("[Notice] Scout 2 offers 4.", Log);
        Assert.Contains("[Notice] Scout 3 offers 1.", Log);

        // New text passes at once; after NoticeGate.Seconds the repeated text is let through a
        // second time.
        CoopNotice.Info("Again, and more.");
        Host.Run((float)NoticeGate.Seconds);
        CoopNotice.Info("Again.");
        Assert.Contains("[Notice] Again, and more.", Log);
        Assert.Equal(2, Log.Split('\n').Count(line => line.Contains("[Notice] Again.")));
    }

    [Fact]
    public void Without_a_font_notices_go_to_the_games_connection_log()
    {
        Start();
        var log = Object.FindAnyObjectByType<PlayerConnectionLog>();
        // Without a font no slip is made, and the notice is written into the connection log's text
        // in its left color with the leave chime.
        log.text.font = null;
        CoopNotice.Warning("A caution.");

        Assert.Empty(Slips());
        Assert.Equal(log.GetColorTag(log.leftColor) + Strings.Prefixed("A caution.") + "</color>", log.text.text);
        Assert.Equal(log.sfxLeave, Chimes(log).Single());
    }

    [Fact]
    public void The_pair_letter_shows_a_forming_pair_then_counts_down_a_shuffle_and_closes()
    {
        // One second after the characters spawn, the letter is out, showing the newly formed pair.
        var kiosk = Start();
        kiosk.LoadIslandMaster();
        Host.SpawnCharacters();
        Host.Run(1f);

        var letter = Object.FindAnyObjectByType<PairLetter>();
        // The partner is read from the roster, since the test does not fix the pairing.
        int partner = PairRoster.Pairs.Single(p => p.Contains(1)).PartnerOf(1);
        Assert.True(letter.Showing);
        Assert.Equal(30f, Place(letter).x);
        Assert.Equal(Strings.LetterHeading(OperationKind.None), Text(letter, "Heading"));
        Assert.Equal(Strings.LetterTo("Scout 1"), Text(letter, "To"));
        Assert.Equal((Strings.LetterArrived, Strings.LetterDone), (Text(letter, "Word"), Text(letter, "Line")));
        Assert.Equal(new[] { Strings.LetterYou, $"Scout {partner}" }, Texts(letter, "Name"));
        Assert.Equal(2, letter.GetComponentsInChildren<PhotoPrint>().Length);
        // Five seconds later the letter has closed and slid back to x -472.
        Host.Run(5f);
        Assert.False(letter.Showing);
        Assert.Equal(-472f, Place(letter).x);

        // At a campfire the host shuffles: a new partner nobody knows until it lands.
        new GameObject("MountainProgress").AddComponent<MountainProgressHandler>().SetSegmentComplete(0);
        // Half a second into the shuffle, the letter counts down from 3 and shows the new partner
        // as unknown.
        Host.Run(0.5f);
        Assert.True(letter.Showing);
        Assert.Equal(Strings.LetterHeading(OperationKind.CampfireShuffle), Text(letter, "Heading"));
        Assert.Equal("3", Text(letter, "Word"));
        Assert.Equal(Strings.LetterSoon(PairChangeForMe.Changes, 3), Text(letter, "Line"));
        Assert.Equal(Strings.LetterUnknown, Text(letter, "Caption"));
        // Three seconds later the pair has landed and the new partner is named.
        Host.Run(3f);
        partner = PairRoster.Pairs.Single(p => p.Contains(1)).PartnerOf(1);
        Assert.Equal(Strings.LetterArrived, Text(letter, "Word"));
        Assert.Equal(new[] { Strings.LetterYou, $"Scout {partner}" }, Texts(letter, "Name"));
        Host.Run(3.5f);
        Assert.False(letter.Showing);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void A_role_swap_letter_shows_the_known_outcome_before_it_lands()
    {
        var kiosk = Start();
        kiosk.LoadIslandMaster();
        Host.SpawnCharacters();
        // 6.5 seconds lets the first letter come and go before the swap.
        Host.Run(6.5f);
        var mine = PairRoster.Pairs.Single(p => p.Contains(1));

        Assert.True(PairShuffle.Request(OperationKind.RoleSwap, mine.Carrier, mine.Rider));
        Host.Run(0.5f);
        var letter = Object.FindAnyObjectByType<PairLetter>();
        Assert.Equal(Strings.LetterSoon(PairChangeForMe.Swaps, 3), Text(letter, "Line"));
        // Before the swap lands, the roles already show swapped, so this player sees the role it
        // will have.
        Assert.Equal(new[] { Strings.RoleOf(mine.Carrier != 1), Strings.RoleOf(mine.Carrier == 1) }, Texts(letter, "Role"));
        Host.Run(3f);
        Assert.Equal(Strings.LetterDoneFor(PairChangeForMe.Swaps), Text(letter, "Line"));
    }

    [Fact]
    public void The_darkroom_develops_each_look_for_the_letter_and_drops_a_leavers()
    {
        var kiosk = Start();
        // Skin 1 gives the silhouette its color; actor 1's default look gets a photo, while a sash
        // of -1 leaves the others without one.
        new GameObject("Customization").AddComponent<Customization>().skins =
            new[] { new CustomizationOption(), new CustomizationOption { color = new Color(0.4f, 0.3f, 0.2f) } };
        var looks = GameHandler.GetService<PersistentPlayerDataService>().PersistentPlayerDatas;
        looks[1] = new() { customizationData = new() };
        // The others' looks are not yet within the game's options: no photo, only their skin.
        for (int actor = 2; actor <= 4; actor++) looks[actor] = new() { customizationData = new() { currentSkin = 1, currentSash = -1 } };
        var passport = new GameObject("Passport");
        // The object stays inactive while its dummy and camera are set, so the manager starts with
        // both in place.
        passport.SetActive(false);
        var manager = passport.AddComponent<PassportManager>();
        manager.dummy = new GameObject("Dummy").AddComponent<PlayerCustomizationDummy>();
        manager.dummyCamera = new GameObject("Camera").AddComponent<Camera>();
        passport.SetActive(true);
        Host.Run(1f);
        // At first only actor 1 is photographed.
        Assert.Single(Photos());

        kiosk.LoadIslandMaster();
        Host.SpawnCharacters();
        Host.Run(1f);
        var letter = Object.FindAnyObjectByType<PairLetter>();
        int partner = PairRoster.Pairs.Single(p => p.Contains(1)).PartnerOf(1);
        var taken = letter.GetComponentsInChildren<RawImage>().Single(r => r.name == "Taken");
        // Each photo is a 320 by 400 RenderTexture.
        Assert.Equal((Photos()[0], 320, 400), (taken.texture, taken.texture.width, taken.texture.height));
        Assert.Equal(new Color(0.4f, 0.3f, 0.2f), letter.GetComponentsInChildren<VectorView>().Single(v => v.name == "Silhouette").Fallback);

        // A valid sash lets the partner's photo develop, and both shots show.
        looks[partner].customizationData.currentSash = 0;
        Host.Run(1f);
        Assert.Equal(2, Photos().Length);
        Assert.Equal(2, letter.GetComponentsInChildren<RawImage>().Count(r => r.name == "Taken" && r.enabled));

        // The leaver's photo is released within four seconds.
        Photon.Pun.StandIn.RemovePlayer(partner);
        Host.Run(4f);
        Assert.Single(Photos());
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    /// <summary>
    /// Keeps only the join and leave sounds, in the order they played.
    /// </summary>
    private static SFX_Instance[] Chimes(PlayerConnectionLog log) =>
        SFX_Player.instance.played.Select(p => p.sound).Where(s => s == log.sfxJoin || s == log.sfxLeave).ToArray();

    /// <summary>
    /// Counts only photos that are still created, so released ones drop out.
    /// </summary>
    private static RenderTexture[] Photos() =>
        Object.FindObjectsByType<RenderTexture>(FindObjectsSortMode.None).Where(t => t.name == "BetterCoop.Photo" && t.IsCreated()).ToArray();

    private static NoticeSlip[] Slips() => Object.FindObjectsByType<NoticeSlip>(FindObjectsSortMode.None);

    private static Vector2 Place(Component paper) => ((RectTransform)paper.transform).anchoredPosition;

    private static string[] Texts(Component paper, string name) =>
        paper.GetComponentsInChildren<TMP_Text>().Where(t => t.name == name).Select(t => t.text).ToArray();

    private static string Text(Component paper, string name) => Texts(paper, name).First();
}
