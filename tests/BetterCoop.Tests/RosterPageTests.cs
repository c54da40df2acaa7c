/*
 * Drives the Roster page the plug-in adds to the game's pause menu. It covers opening and closing
 * the form, the discard question, the pair, swap and role rows, the leader's seating board and
 * stamps, the run-rule controls, and the read-only and resting views other players see. PauseMenu
 * builds the game's menu objects by hand and points GUIManager at them, so it must follow Start.
 * Open then presses the injected Roster button and usually waits a second for the form to settle.
 * Press, Drag, Submit and Pause feed Unity events and step one frame, and Texts and Row read back
 * what is shown.
 */
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using BetterCoop.Net;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterCoop.Tests;

public class RosterPageTests : PluginTest
{
    [Fact]
    public void The_Roster_button_opens_the_paper_form_rising_over_the_menu()
    {
        Start();
        var menu = PauseMenu();
        var roster = RosterButton(menu);

        // The button's label is upper-cased, and the button sits under the same parent as Resume.
        Assert.Equal(Strings.Roster.ToUpperInvariant(), roster.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal(menu.m_resumeButton.transform.parent, roster.transform.parent);
        // PauseMenu places Resume, Settings, Controls and Quit at y 120, 60, 0 and -60, so -120 is
        // one 60-unit step below Quit.
        Assert.Equal(-120f, ((RectTransform)roster.transform).anchoredPosition.y);
        // The page is opened unsettled to catch the rise: after 0.1 s the panel is still off its
        // rest position, and after a second it sits at y 0.
        var page = Open(menu, settle: false);
        var panel = (RectTransform)page.transform.Find("BetterCoop.Panel");
        Host.Run(0.1f);
        Assert.NotEqual(0f, panel.anchoredPosition.y);
        Host.Run(1f);

        Assert.Same(page, Handler(menu).currentPage);
        Assert.Equal(0f, panel.anchoredPosition.y);
        // The page must carry none of the Controls page's rebind rows.
        Assert.Empty(page.GetComponentsInChildren<PauseMenuRebindButton>(true));
        var head = Texts(panel.Find("Title"));
        // The title reads Roster, the form title and a member count of four (Start's four
        // players), followed by a line ending in seven digits.
        Assert.Equal(new[] { Strings.Roster, Strings.FormTitle, Strings.FormMembers(4) }, head.Take(3));
        Assert.Matches(@"\d{7}$", head[3]);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void In_a_layout_column_the_Roster_button_goes_right_after_Resume()
    {
        Start();
        var menu = PauseMenu(column: true);

        // Under a VerticalLayoutGroup, position follows sibling order, so the button must be
        // inserted directly after Resume.
        Assert.Equal(menu.m_resumeButton.transform.GetSiblingIndex() + 1, RosterButton(menu).transform.GetSiblingIndex());
    }

    [Fact]
    public void Back_or_pause_sinks_the_form_back_to_the_pause_menu()
    {
        Start();
        // Characters are spawned so that Pause has a local character whose input it can press.
        Host.SpawnCharacters();
        var menu = PauseMenu();
        var page = Open(menu);

        // Back returns the handler to the menu at once but leaves the page shown and
        // non-interactive while it sinks; half a second later it is inactive.
        Press(page.GetComponentsInChildren<Button>().Single(b => b.name == "Back"));
        Assert.Same(menu, Handler(menu).currentPage);
        Assert.False(page.GetComponentInChildren<CanvasGroup>().interactable);
        Host.Run(0.5f);
        Assert.False(page.gameObject.activeSelf);

        // After reopening, the pause key does the same as Back.
        Press(RosterButton(menu));
        Host.Run(1f);
        Pause();
        Assert.Same(menu, Handler(menu).currentPage);
        Host.Run(0.5f);
        Assert.False(page.gameObject.activeSelf);
    }

    [Fact]
    public void Leaving_a_changed_draft_asks_first_and_crumples_the_sheet_on_discard()
    {
        Start();
        Host.SpawnCharacters();
        var menu = PauseMenu();
        var page = Open(menu);
        // The seat's texts before editing, for comparison after the discard.
        var laid = Texts(Seat(page, SlotKind.Carrier, 0).transform);
        // Two moves make a changed draft, so leaving raises the question instead of closing.
        Drag(page, "Scout 2", Seat(page, SlotKind.Carrier, 0));
        Drag(page, "Scout 3", Seat(page, SlotKind.Rider, 0));
        Pause();

        var question = page.transform.Find("BetterCoop.Question");
        Assert.StartsWith(Strings.DiscardDraft, question.GetComponentInChildren<TMP_Text>().text);
        Assert.Same(page, Handler(menu).currentPage);
        // Discard returns to the menu and leaves a PaperWad that removes itself within three
        // seconds.
        Press(question.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == Strings.StampDiscard));
        Host.Run(0.2f);

        Assert.Same(menu, Handler(menu).currentPage);
        Assert.NotNull(Object.FindAnyObjectByType<PaperWad>());
        Host.Run(3f);
        Assert.Null(Object.FindAnyObjectByType<PaperWad>());
        Press(RosterButton(menu));
        Host.Run(1f);
        // After reopening, no Start over row shows because there is no draft, and the seat reads
        // as it did before.
        Assert.Null(Row(page, Strings.MenuAssignReset));
        Assert.Equal(laid, Texts(Seat(page, SlotKind.Carrier, 0).transform));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Without_the_menus_confirm_window_a_paper_slip_asks_and_a_click_beside_it_stays()
    {
        Start();
        var menu = PauseMenu();
        // With the game's confirm window gone, the page must fall back to its own paper slip.
        menu.confirmWindow = null;
        var page = Open(menu);
        Drag(page, "Scout 2", Seat(page, SlotKind.Carrier, 0));
        Drag(page, "Scout 3", Seat(page, SlotKind.Rider, 0));
        Press(page.GetComponentsInChildren<Button>().Single(b => b.name == "Back"));

        var question = page.transform.Find("BetterCoop.Question");
        Assert.Equal(Strings.DiscardDraft, question.Find("Slip/Question").GetComponent<TMP_Text>().text);
        // Clicking the ClickCatcher around the slip dismisses the question and keeps both the page
        // and its draft.
        Press(question.GetComponent<ClickCatcher>());
        Host.Run(1f);
        Assert.Null(page.transform.Find("BetterCoop.Question"));
        Assert.Same(page, Handler(menu).currentPage);
        Assert.Contains(Strings.MenuDraft, Texts(page.transform));
    }

    [Fact]
    public void Your_pair_shows_the_partner_role_and_next_shuffle_once_formed()
    {
        var kiosk = Start();
        var menu = PauseMenu();
        var page = Open(menu);
        // Before pairs form, the pair section shows only the waiting text.
        Assert.Contains(Strings.MenuPairsForm, Texts(page.transform));

        // Timed shuffle is turned on so that a next-shuffle time exists to show after boarding.
        RunRules.Entry(RunRule.TimedShuffle).Value = true;
        Board(kiosk);
        Host.Run(1f);
        Assert.DoesNotContain(Strings.MenuPairsForm, Texts(page.transform));
        // Actor 1 is this player. Its rows show the partner's name, its own role from whether it
        // is the carrier, and the next shuffle as minutes and seconds.
        var pair = PairRoster.Pairs.Single(p => p.Contains(1));
        Assert.Equal(new[] { Strings.MenuPartner, "Scout " + pair.PartnerOf(1) }, Texts(Row(page, Strings.MenuPartner)).Take(2));
        Assert.Equal(Strings.RoleOf(pair.Carrier == 1), Texts(Row(page, Strings.MenuYourRole))[1]);
        Assert.Matches(@"^\d+:\d\d$", Texts(Row(page, Strings.MenuNextShuffle))[1]);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void A_player_left_unpaired_reads_no_partner()
    {
        var kiosk = Start();
        // With late pairing off, the player left behind when its partner departs is not paired
        // again, so the partner row reads None.
        RunRules.Entry(RunRule.LatePairing).Value = false;
        var page = Open(PauseMenu());
        Board(kiosk);
        Photon.Pun.StandIn.RemovePlayer(PairRoster.Pairs.Single(p => p.Contains(1)).PartnerOf(1));
        Host.Run(3f);

        Assert.Equal(Strings.None, Texts(Row(page, Strings.MenuPartner))[1]);
    }

    [Fact]
    public void The_swap_stamps_ask_withdraw_and_agree_through_RoleSwap()
    {
        var kiosk = Start();
        var page = Open(PauseMenu());
        Board(kiosk);
        Host.Run(1f);

        Photon.Pun.StandIn.Sent.Clear();
        // The first press asks: the swap is pending, the stamp reads Asked and a request is sent.
        // A second press withdraws it.
        Press(Control(page, Strings.SwapPlaces));
        Host.Run(0.5f);
        Assert.True(RoleSwap.Pending);
        Assert.Contains(Strings.StampAsked, Texts(Row(page, Strings.SwapPlaces)));
        Assert.NotEmpty(Photon.Pun.StandIn.Sent);
        Host.Run(1f);
        Press(Control(page, Strings.SwapPlaces));
        Assert.False(RoleSwap.Pending);

        var pair = PairRoster.Pairs.Single(p => p.Contains(1));
        // The partner writes a SwapRequest naming actor 1 and the current network time onto its
        // own properties. The stamp then offers Agree, and after agreeing the shown role flips.
        Photon.Pun.StandIn.ReceiveProperties(pair.PartnerOf(1), pair.PartnerOf(1), new Hashtable { ["BetterCoop.SwapRequest"] = new object[] { 1, PhotonNetwork.Time } });
        Host.Run(1f);
        Assert.Contains(Strings.StampAgree, Texts(Row(page, Strings.SwapPlaces)));
        Press(Control(page, Strings.SwapPlaces));
        Host.Run(5f);
        Assert.Equal(Strings.RoleOf(pair.Carrier != 1), Texts(Row(page, Strings.MenuYourRole))[1]);
    }

    [Fact]
    public void Choosing_a_role_preference_writes_the_config_and_publishes_it()
    {
        Start();
        var page = Open(PauseMenu());
        var row = Row(page, Strings.MenuRolePreference);
        // Pressing the Rider choice sets the config, which is saved to the config file and
        // published as the role key.
        Press(row.GetComponentsInChildren<PaperControl>().Single(c => Texts(c.transform).Contains(Strings.RoleName(RolePreference.Rider))));
        Host.Run(1f);

        Assert.Equal(RolePreference.Rider, CoopConfig.RolePreference.Value);
        Assert.Contains("Role Preference = Rider", System.IO.File.ReadAllText(System.IO.Path.Combine(ConfigFolder, "com.example.bettercoop.cfg")));
        Assert.Equal((byte)RolePreference.Rider, PhotonNetwork.LocalPlayer.CustomProperties["BetterCoop.Role"]);
        Assert.Contains(Strings.AboutRolePreference, Texts(row));

        // When role preferences are not followed, the row's note changes to say the choice is
        // ignored.
        CoopConfig.FollowRolePreferences.Value = false;
        Host.Run(0.2f);
        Assert.Contains(Strings.AboutRolePreferenceIgnored, Texts(row));
    }

    [Fact]
    public void The_leader_sets_pairs_on_the_board_by_pointer_keyboard_or_gamepad_and_hands_the_plan_in()
    {
        Start();
        var page = Open(PauseMenu());
        // At the start, all four players sit as photos on unpaired seats.
        Assert.Equal(4, page.GetComponentsInChildren<SlotControl>().Count(s => s.View.Slot.Kind == SlotKind.Unpaired && Texts(s.transform).Any(t => t.StartsWith("Scout"))));

        // Each pair is set with a different input: a mouse drag, then keyboard submits on photo
        // and seat, then the same under gamepad. Under gamepad, selection must stay on the seat
        // just filled.
        Drag(page, "Scout 1", Seat(page, SlotKind.Carrier, 0));
        Submit(SeatOf(page, "Scout 2"));
        Submit(Seat(page, SlotKind.Rider, 0));
        Zorro.ControllerSupport.InputHandler.CurrentScheme = Zorro.ControllerSupport.InputScheme.Gamepad;
        Submit(SeatOf(page, "Scout 3"));
        Submit(Seat(page, SlotKind.Carrier, 1));
        Assert.Same(Seat(page, SlotKind.Carrier, 1).gameObject, EventSystem.current.currentSelectedGameObject);
        Submit(SeatOf(page, "Scout 4"));
        Submit(Seat(page, SlotKind.Rider, 1));
        Assert.Contains(Strings.MenuDraft, Texts(page.transform));

        // The hand-in looks the Scoutmaster up under this resource name. With the prefab built
        // here, the animation still appears, and the log records the line about his hand.
        UnityEngine.StandIn.AddResource("Character_Scoutmaster", Scoutmaster());
        Press(Control(page, Strings.MenuAssign));
        Assert.NotNull(Object.FindAnyObjectByType<PaperHandIn>());
        Assert.Contains("The Scoutmaster's hand was not in its picture", Log);
        // Once the hand-in has played, the plan is stored in seat order as carrier-rider pairs and
        // the draft label clears.
        Host.Run(4f);
        Assert.Equal(new[] { (1, 2), (3, 4) }, PairPlans.Read().Select(p => (p.Carrier, p.Rider)));
        Assert.DoesNotContain(Strings.MenuDraft, Texts(page.transform));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Once_formed_the_leaders_board_hands_a_new_arrangement_in()
    {
        var kiosk = Start();
        var page = Open(PauseMenu());
        Board(kiosk);
        Host.Run(1f);
        // With pairs formed, the board shows the live pairs. Dropping the first pair's rider on
        // the second rider seat swaps the riders, so (1,2),(3,4) become (1,4),(3,2).
        var (first, second) = (PairRoster.Pairs[0], PairRoster.Pairs[1]);
        Assert.Contains(Texts(page.transform), t => t.EndsWith(Strings.MenuPairs));

        Drag(page, "Scout " + first.Rider, Seat(page, SlotKind.Rider, 1));
        Press(Control(page, Strings.MenuAssign));
        // Eight seconds cover the hand-in and re-pairing. Both sides are sorted because the
        // roster's order of pairs is not fixed.
        Host.Run(8f);

        Assert.Equal(new[] { (first.Carrier, second.Rider), (second.Carrier, first.Rider) }.OrderBy(p => p),
            PairRoster.Pairs.Select(p => (p.Carrier, p.Rider)).OrderBy(p => p));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Start_over_puts_the_board_back()
    {
        Start();
        var page = Open(PauseMenu());
        Drag(page, "Scout 3", Seat(page, SlotKind.Rider, 0));
        Drag(page, "Scout 4", Seat(page, SlotKind.Carrier, 0));
        Assert.Contains(Strings.MenuDraft, Texts(page.transform));
        // Start over drops the draft and returns both moved players to unpaired seats.
        Press(Control(page, Strings.MenuAssignReset));

        Assert.DoesNotContain(Strings.MenuDraft, Texts(page.transform));
        Assert.All(new[] { "Scout 3", "Scout 4" }, name => Assert.Equal(SlotKind.Unpaired, SeatOf(page, name).View.Slot.Kind));
    }

    [Fact]
    public void A_photo_glides_from_where_it_was_and_ends_in_its_own_place()
    {
        // Glide is tested alone on a bare canvas. At the start the photo is placed at the old
        // world position, and after a second it ends at its anchored place (30, -12).
        var canvas = new GameObject("Board").AddComponent<Canvas>();
        var photo = PaperList.NewRect("Photo", canvas.transform);
        photo.anchoredPosition = new Vector2(30f, -12f);
        var from = photo.position + new Vector3(-50f, 20f, 0f);
        Glide.Start(photo, from);
        Assert.True(Vector3.Distance(from, photo.position) < 1e-3f);

        Host.Run(1f);
        Assert.Equal(new Vector2(30f, -12f), photo.anchoredPosition);
    }

    [Fact]
    public void Other_players_read_the_leaders_plan_on_a_board_they_cannot_change()
    {
        JoinBehindLeader();
        // The leader, actor 1, publishes a plan. This player gets no draggable seats and no assign
        // row, and the board reads Scout 2 first, then Scout 1.
        Photon.Pun.StandIn.ReceiveProperties(1, 0, new Hashtable { ["BetterCoop.Plan"] = new[] { 3, 2, 1, 4 } });
        var page = Open(PauseMenu());

        Assert.Empty(page.GetComponentsInChildren<SlotControl>());
        Assert.Null(Row(page, Strings.MenuAssign));
        var board = Texts(page.transform.Find("BetterCoop.Panel/Viewport/Content/BetterCoop.Board"));
        Assert.Equal(new[] { "Scout 2", "Scout 1" }, board.Where(t => t.StartsWith("Scout")).Take(2));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void In_the_airport_the_leaders_draft_starts_from_last_runs_pairs()
    {
        // A saved pairing by user id is written before Start, so the airport draft begins with
        // scout-4 carrying scout-1 and scout-2 carrying scout-3.
        System.IO.File.WriteAllText(System.IO.Path.Combine(ConfigFolder, "in.welnolio.bettercoop.last-pairs.txt"),
            LastRunPairs.Encode(new[] { ("scout-4", "scout-1"), ("scout-2", "scout-3") }));
        Start();
        var page = Open(PauseMenu());

        Assert.Contains(Strings.MenuPlanFromLastRun, Texts(page.transform));
        Assert.Equal(SlotKind.Carrier, SeatOf(page, "Scout 4").View.Slot.Kind);
        Assert.Equal(SlotKind.Rider, SeatOf(page, "Scout 1").View.Slot.Kind);
        // Handing that draft in stores it as actor pairs (4,1) and (2,3).
        Press(Control(page, Strings.MenuAssign));
        Host.Run(4f);
        Assert.Equal(new[] { (4, 1), (2, 3) }, PairPlans.Read().Select(p => (p.Carrier, p.Rider)));
    }

    [Fact]
    public void Before_the_island_the_leaders_shuffle_stamp_draws_a_plan_onto_the_board()
    {
        Start();
        var page = Open(PauseMenu());
        Assert.Equal(Strings.MenuShufflePlanLabel, Texts(Row(page, Strings.MenuShufflePlanLabel))[0]);

        // The shuffle stamp asks first (Really) and acts on the second press, seating all four
        // players as a draft.
        Press(Control(page, Strings.MenuShufflePlanLabel));
        Assert.Contains(Strings.StampReally, Texts(Row(page, Strings.MenuShufflePlanLabel)));
        Press(Control(page, Strings.MenuShufflePlanLabel));

        Assert.Equal(4, page.GetComponentsInChildren<SlotControl>().Count(s => s.View.Slot.Kind != SlotKind.Unpaired && Texts(s.transform).Any(t => t.StartsWith("Scout"))));
        Assert.Contains(Strings.MenuDraft, Texts(page.transform));
    }

    [Fact]
    public void On_the_island_the_leaders_stamps_shuffle_call_off_and_recover_and_tell_how_it_went()
    {
        var kiosk = Start();
        var page = Open(PauseMenu());
        RunRules.Entry(RunRule.TimedShuffle).Value = true;
        Board(kiosk);
        Host.Run(1f);
        // On the island with timed shuffle on, the call-off row shows the time left.
        Assert.Matches(@"^\d+:\d\d$", Texts(Row(page, Strings.MenuCallOffLabel))[1]);

        // Each stamp here takes two presses, ask then confirm; calling off posts a notice naming
        // when the pause ends.
        Press(Control(page, Strings.MenuCallOffLabel));
        Press(Control(page, Strings.MenuCallOffLabel));
        Assert.Contains("[Notice] " + Strings.ShuffleCalledOffUntil(Strings.Clock(600)), Log);

        // Shuffle now sets both the next-shuffle and call-off rows to the shuffle-now text. Asking
        // again a second later is answered with the busy notice.
        Press(Control(page, Strings.MenuShuffleNowLabel));
        Press(Control(page, Strings.MenuShuffleNowLabel));
        Assert.Equal(Strings.MenuShuffleNow, Texts(Row(page, Strings.MenuNextShuffle))[1]);
        Assert.Equal(Strings.MenuShuffleNow, Texts(Row(page, Strings.MenuCallOffLabel))[1]);
        Host.Run(1f);
        Press(Control(page, Strings.MenuShuffleNowLabel));
        Press(Control(page, Strings.MenuShuffleNowLabel));
        Assert.Contains("[Notice] " + Strings.MenuBusy, Log);

        // Recover also asks first and then reports the recovery.
        Press(Control(page, Strings.MenuRecover));
        Press(Control(page, Strings.MenuRecover));
        Assert.Contains("[Notice] " + Strings.Recovered, Log);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_leader_ticks_the_run_rules_and_steps_the_interval_and_they_are_published()
    {
        Start();
        var page = Open(PauseMenu());
        // Ticking timed shuffle and stepping the interval forward once moves it from 10 to 15
        // minutes; a second later the room carries the new rules.
        Press(Control(page, Strings.RuleTimedShuffle));
        Press(Row(page, Strings.RuleTimedShuffleInterval).Find("Line/Forward").GetComponent<PaperControl>());
        Host.Run(1f);

        Assert.True(RunRules.Entry(RunRule.TimedShuffle).Value);
        Assert.Equal(15, CoopConfig.TimedShuffleInterval.Value);
        Assert.Contains(Strings.Minutes(15), Texts(Row(page, Strings.RuleTimedShuffleInterval)));
        Assert.Equal(RunRules.Local, PhotonNetwork.CurrentRoom.CustomProperties["BetterCoop.Rules"]);
    }

    [Fact]
    public void Other_players_see_the_run_rules_locked()
    {
        JoinBehindLeader();
        var page = Open(PauseMenu());
        // Behind a leader the rules read as locked. Pressing their controls only posts the
        // leader-only notice and changes neither value.
        Assert.Contains(Strings.MenuRulesRead, Texts(page.transform));

        Press(Control(page, Strings.RuleTimedShuffle));
        Press(Row(page, Strings.RuleTimedShuffleInterval).Find("Line/Forward").GetComponent<PaperControl>());
        Assert.Contains("[Notice] " + Strings.RuleLeaderOnly, Log);
        Assert.False(RunRules.Entry(RunRule.TimedShuffle).Value);
        Assert.Equal(10, CoopConfig.TimedShuffleInterval.Value);
    }

    [Fact]
    public void Players_without_the_mod_are_listed_with_the_version_they_run()
    {
        // One modded other, an older-version player and a plain one make four members. Each
        // unmodded row shows the version its player runs, or the no-version text when none is
        // published.
        Start(others: 1);
        Photon.Pun.StandIn.AddPlayer("Old scout", "old", new Hashtable { ["BetterCoop.Version"] = "0.6.2", ["BetterCoop.Protocol"] = 3 });
        Photon.Pun.StandIn.AddPlayer("Plain scout", "plain");
        var page = Open(PauseMenu());

        Assert.Contains(Strings.MenuUnmodded, Texts(page.transform));
        Assert.Equal(Strings.UnmoddedVersion("0.6.2"), Texts(Row(page, "Old scout"))[1]);
        Assert.Equal(Strings.UnmoddedVersion(null), Texts(Row(page, "Plain scout"))[1]);
        Assert.Equal(Strings.FormMembers(4), Texts(page.transform.Find("BetterCoop.Panel/Title"))[2]);
    }

    [Fact]
    public void The_leader_signs_with_a_doodle_and_the_makers_names_open_their_pages()
    {
        Start();
        var page = Open(PauseMenu());
        // The leader's signature line shows the local name and a generated doodle texture.
        // Pressing the second link opens exactly one page.
        var signature = page.GetComponentsInChildren<Transform>().Single(t => t.name == "BetterCoop.Signature");
        Assert.Equal(new[] { Strings.MenuTroopLeaderSign, "Scout 1" }, Texts(signature));
        Assert.NotNull(signature.Find("Line/Blank/Doodle").GetComponent<RawImage>().texture);

        Press(page.GetComponentsInChildren<LinkControl>()[1]);
        Assert.Equal(new[] { "https://makers.example/programmer-two" }, UnityEngine.StandIn.OpenedUrls);
    }

    [Fact]
    public void Behind_a_leader_on_another_protocol_the_page_rests()
    {
        // The old leader is added before Start, so it holds actor 1 and leads on protocol 3.
        Photon.Pun.StandIn.AddPlayer("Old leader", "old", new Hashtable { ["BetterCoop.Version"] = "0.6.2", ["BetterCoop.Protocol"] = 3 });
        Start(others: 1);
        var page = Open(PauseMenu());

        // A resting page shows only the You heading, the resting message and the two credit lines.
        // The Replace strips a "1.  " numbering prefix before comparing.
        var rows = Texts(page.transform.Find("BetterCoop.Panel/Viewport/Content"));
        Assert.Equal(new[] { Strings.MenuYou, Strings.Resting("Old leader", "0.6.2", "0.7.1"), "Programmer One", "Programmer Two" },
            rows.Select(t => t.Replace("1.  ", "")));
    }

    /// <summary>Joins a room that a modded troop leader (actor 1) already leads.</summary>
    private void JoinBehindLeader()
    {
        // The leader is added before Start, so it is actor 1 and master; two modded others make
        // four players in all.
        Photon.Pun.StandIn.AddPlayer("Leader", "leader", new Hashtable { ["BetterCoop.Version"] = "0.7.1", ["BetterCoop.Protocol"] = 4 });
        Start(others: 2);
        // The leader's protocol key on the room (target 0) matches this build. Half a second lets
        // the plug-in read it.
        Photon.Pun.StandIn.ReceiveProperties(1, 0, new Hashtable { ["BetterCoop.Protocol"] = 4 });
        Host.Run(0.5f);
    }

    /// <summary>The game's Scoutmaster prefab: his model with its right arm bones.</summary>
    private static GameObject Scoutmaster()
    {
        // Builds the prefab the hand-in loads: a ScoutMaster model with Arm_R, Elbow_R and Hand_R,
        // each nested in the last. The bones are spaced along x at 0.2, 0.5 and 0.8 at height 1.4.
        var prefab = new GameObject("Character_Scoutmaster");
        var model = new GameObject("ScoutMaster");
        model.transform.SetParent(prefab.transform);
        Transform bone = model.transform;
        foreach (var (name, at) in new[] { ("Arm_R", 0.2f), ("Elbow_R", 0.5f), ("Hand_R", 0.8f) })
        {
            var next = new GameObject(name).transform;
            next.SetParent(bone);
            next.position = new Vector3(at, 1.4f, 0f);
            bone = next;
        }
        // Left inactive, so the template itself never runs as a scene object.
        prefab.SetActive(false);
        return prefab;
    }

    /// <summary>
    /// Single throws unless exactly one seat has this kind and index, so a board with duplicate or
    /// missing seats fails the test.
    /// </summary>
    private static SlotControl Seat(Component page, SlotKind kind, int index) =>
        page.GetComponentsInChildren<SlotControl>().Single(s => s.View.Slot == new Slot(kind, index));

    /// <summary>
    /// Single requires the name to appear in exactly one seat's shown texts.
    /// </summary>
    private static SlotControl SeatOf(Component page, string name) =>
        page.GetComponentsInChildren<SlotControl>().Single(s => Texts(s.transform).Contains(name));

    /// <summary>A photo dragged with the mouse and let go over a seat.</summary>
    private static void Drag(Component page, string name, SlotControl to)
    {
        // The raycast result names the target seat for the drop. A frame is stepped after the drag
        // and after the drop so the page's updates run in between.
        var from = SeatOf(page, name);
        var drag = new PointerEventData(EventSystem.current) { pointerCurrentRaycast = new RaycastResult { gameObject = to.gameObject } };
        from.OnBeginDrag(drag);
        from.OnDrag(drag);
        UnityEngine.StandIn.Step(Host.Frame);
        from.OnEndDrag(drag);
        UnityEngine.StandIn.Step(Host.Frame);
    }

    private static void Submit(Component control)
    {
        // Selection is set first because keyboard and gamepad moves act on the selected object;
        // the gamepad assertion on selection relies on this.
        EventSystem.current.SetSelectedGameObject(control.gameObject);
        ((ISubmitHandler)control).OnSubmit(new BaseEventData(EventSystem.current));
        // One frame lets the page respond before the next input.
        UnityEngine.StandIn.Step(Host.Frame);
    }

    // ---- the host's part: the game's pause menu and its inputs ----

    /// <summary>The game's pause menu: its main page (Resume, Settings, ..., the confirm window), the Controls page with its rebind rows, the page handler.</summary>
    private static PauseMenuMainPage PauseMenu(bool column = false)
    {
        // Only the fields the plug-in touches are filled. The EventSystem is created so that
        // EventSystem.current exists for the input helpers.
        var canvas = new GameObject("PauseMenuCanvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var handler = Rect("PauseMenu", canvas.transform).AddComponent<PauseMenuHandler>();
        var main = Rect("MainPage", handler.transform).AddComponent<PauseMenuMainPage>();
        if (column) main.gameObject.AddComponent<VerticalLayoutGroup>();
        // row is shared by every Add call, so buttons step down 60 units in creation order
        // whatever their parent: Resume 120, Settings 60, Controls 0, Quit -60, OK -120, Cancel
        // -180, Back -240.
        int row = 0;
        Button Add(string label, Transform parent)
        {
            var button = Rect(label, parent).AddComponent<Button>();
            ((RectTransform)button.transform).anchoredPosition = new Vector2(0, 120 - 60 * row++);
            Rect("Text", button.transform).AddComponent<TextMeshProUGUI>().text = label;
            return button;
        }
        main.m_resumeButton = Add("Resume", main.transform);
        main.m_settingsButton = Add("Settings", main.transform);
        main.m_controllsButton = Add("Controls", main.transform);
        main.m_quitButton = Add("Quit", main.transform);
        main.confirmWindow = Rect("ConfirmWindow", main.transform);
        main.confirmWindow.AddComponent<MenuWindow>();
        main.confirmText = Rect("Text", main.confirmWindow.transform).AddComponent<TextMeshProUGUI>();
        main.m_confirmOkButton = Add("OK", main.confirmWindow.transform);
        main.m_confirmCancelButton = Add("Cancel", main.confirmWindow.transform);
        // The Controls page holds one rebind row, so a test can check that the Roster page does
        // not copy it.
        var controls = Rect("ControlsPage", handler.transform).AddComponent<PauseMenuControlsPage>();
        controls.backButton = Add("Back", controls.transform);
        Rect("Jump", controls.transform).AddComponent<PauseMenuRebindButton>();
        controls.gameObject.SetActive(false);
        handler.currentPage = main;
        // GUIManager is pointed at this main page, and a tenth of a second lets the plug-in find
        // it and add the Roster button.
        GUIManager.instance.pauseMenuMainPage = main;
        Host.Run(0.1f);
        return main;
    }

    private static GameObject Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Passing false keeps local values, so anchored positions set afterwards are relative to
        // the parent.
        go.transform.SetParent(parent, false);
        return go;
    }

    private static PauseMenuHandler Handler(PauseMenuMainPage menu) => menu.GetComponentInParent<PauseMenuHandler>();

    /// <summary>
    /// Inactive buttons are included; the plug-in's button is found by a name ending in the Roster
    /// text.
    /// </summary>
    private static Button RosterButton(PauseMenuMainPage menu) =>
        menu.GetComponentsInChildren<Button>(true).Single(b => b.name.EndsWith(Strings.Roster));

    private static RosterPage Open(PauseMenuMainPage menu, bool settle = true)
    {
        // settle false lets a test watch the form while it is still rising.
        Press(RosterButton(menu));
        if (settle) Host.Run(1f);
        // Yields null if pressing created no RosterPage.
        return Object.FindAnyObjectByType<RosterPage>();
    }

    /// <summary>The master boards the island; everyone's character stands there.</summary>
    private static void Board(AirportCheckInKiosk kiosk)
    {
        // Ten seconds cover loading and the characters standing, so pairs have formed before the
        // test reads them.
        kiosk.LoadIslandMaster();
        Host.SpawnCharacters();
        Host.Run(10f);
    }

    /// <summary>One frame with the pause key pressed.</summary>
    private static void Pause()
    {
        // The flag is raised for exactly one frame and then cleared, like a single key press.
        Character.localCharacter.input.pauseWasPressed = true;
        UnityEngine.StandIn.Step(Host.Frame);
        Character.localCharacter.input.pauseWasPressed = false;
    }

    private static void Press(Component control)
    {
        ((IPointerClickHandler)control).OnPointerClick(new PointerEventData(EventSystem.current) { pointerCurrentRaycast = new RaycastResult { gameObject = control.gameObject } });
        // The cast throws for any component that does not handle pointer clicks.
        UnityEngine.StandIn.Step(Host.Frame);
    }

    /// <summary>The active texts below a transform, top to bottom.</summary>
    private static List<string> Texts(Transform root) =>
        root.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToList();

    /// <summary>The shown row whose label reads so.</summary>
    private static Transform Row(Component page, string label) =>
        page.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Label" && t.text == label && t.gameObject.activeInHierarchy)?.transform.parent.parent;

    /// <summary>
    /// Row yields the label's grandparent, which is the whole row, or null, so this throws when no
    /// such row is shown; otherwise it returns the row's first PaperControl.
    /// </summary>
    private static PaperControl Control(Component page, string label) => Row(page, label).GetComponentInChildren<PaperControl>();
}
