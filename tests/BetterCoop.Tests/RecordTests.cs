/*
 * Checks the carry record and the run report that the host builds. Island loads a host with three
 * others onto the island, spawns their characters and reads the formed pairs from PairRoster. Each
 * test then moves bodies, changes MapHandler.CurrentSegmentNumber or ends the game, and runs
 * frames. The results are read back from the room properties "BetterCoop.Record" and
 * "BetterCoop.Report" through RoomRecord and RoomReport, and from the captured log. They are also
 * read from the pause menu's Roster page and the report page opened from it, whose text cells
 * Texts and Lines collect.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Tests;

public class RecordTests : PluginTest
{
    /// <summary>
    /// Decodes on every read, so it sees whatever the host last wrote to the room.
    /// </summary>
    private static CarryRecord RoomRecord => CarryRecord.Decode(PhotonNetwork.CurrentRoom.CustomProperties["BetterCoop.Record"]);
    private static RunReport RoomReport => RunReport.Decode(PhotonNetwork.CurrentRoom.CustomProperties["BetterCoop.Report"]);

    [Fact]
    public void The_host_counts_each_pair_per_segment_and_shares_the_record()
    {
        var (bodies, pairs) = Island();
        var pair = pairs.Pairs[0];
        // Lifting every body 3 m gives height to count as climbed. After the 16 s that follow, the
        // carrier has 15.5 s carried and its rider the same time ridden.
        foreach (var body in bodies) body.transform.position += new Vector3(0f, 3f, 0f);
        Host.Run(5f);
        // Changing the segment starts a new stretch. The record then lists SHORE and TROPICS, and
        // the first segment holds two stretches, matching the two pairs.
        MapHandler.CurrentSegmentNumber = Segment.Tropics;
        Host.Run(11f);

        var record = RoomRecord;
        var carrier = record.Find($"scout-{pair.Carrier}");
        Assert.Equal(($"Scout {pair.Carrier}", 15.5, 0.0, 4.8),
            (carrier.Name, System.Math.Round(carrier.Carried, 1), carrier.Ridden, System.Math.Round(carrier.Climbed, 2)));
        Assert.Equal(15.5, record.Find($"scout-{pair.Rider}").Ridden, 0.1);
        Assert.Equal(new[] { "SHORE", "TROPICS" }, record.Segments().Select(s => s.Title));
        Assert.Equal(2, record.Segments()[0].Stretches.Count);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_record_goes_to_the_room_every_15_s_and_at_once_when_the_pairs_change()
    {
        var (_, pairs) = Island();
        // Counts only the sent property changes that carry the record key; other property writes
        // are left out.
        int Shares() => Photon.Pun.StandIn.Sent.Count(s => s.Event.Code == Photon.Realtime.EventCode.PropertiesChanged
            && ((Hashtable)s.Event[Photon.Realtime.ParameterCode.Properties]).ContainsKey("BetterCoop.Record"));
        // Forming the pairs has already shared the record once, so this count is the baseline.
        int formed = Shares();
        // No new share after 12 s. After 16 s in all there is exactly one more, which fits a 15 s
        // period.
        Host.Run(12f);
        Assert.Equal(formed, Shares());
        Host.Run(4f);
        Assert.Equal(formed + 1, Shares());

        // Removes the carrier of the pair that does not hold the local actor 1. The pairs change,
        // and the record goes out within 1 s instead of waiting for the next 15 s.
        Photon.Pun.StandIn.RemovePlayer(pairs.Pairs.First(p => p.Carrier != 1 && p.Rider != 1).Carrier);
        Host.Run(1f);
        Assert.Equal(formed + 2, Shares());
    }

    [Fact]
    public void A_rescuer_counts_rescue_time_and_a_passed_out_carrier_climbs_nothing()
    {
        // Odd Player Count has to be written before Island loads the plug-in. With two others
        // there are three players, so one of them is left in Unpaired.
        File.WriteAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"), "[Party]\nAllow Odd Player Count = true\n");
        var (bodies, pairs) = Island(2);
        var carrier = bodies[pairs.Pairs[0].Carrier - 1];
        var rescuer = bodies[pairs.Unpaired[0] - 1];
        // The carrier passes out one frame before the unpaired player picks it up, which makes
        // that carry a rescue.
        carrier.data.passedOut = true;
        Host.Run(Host.Frame);
        rescuer.refs.carriying.RPCA_StartCarry(carrier.photonView);
        // The carrier is lifted 3 m while passed out, yet the record still gives it 0 climbed.
        carrier.transform.position += new Vector3(0f, 3f, 0f);
        Host.Run(16f);

        var record = RoomRecord;
        // About 16 s of rescuing, checked within 14 to 16 s to allow for frame steps.
        Assert.InRange(record.Find($"scout-{pairs.Unpaired[0]}").Rescuing, 14, 16);
        Assert.Equal(0.0, record.Find($"scout-{pairs.Pairs[0].Carrier}").Climbed);
    }

    [Theory]
    [InlineData(Segment.Peak, true)]
    [InlineData(Segment.Caldera, false)]
    public void The_end_of_the_run_files_the_report(Segment reached, bool summit)
    {
        var (bodies, _) = Island();
        Host.Run(5f);
        MapHandler.CurrentSegmentNumber = reached;
        bodies[0].photonView.RPC("RPCEndGame", RpcTarget.All);
        Host.Run(1f);

        var report = RoomReport;
        Assert.Equal(summit ? RunEnding.Summit : RunEnding.Lost, report.Ending);
        Assert.Equal(6.0, report.Seconds, 0.1);
        Assert.Equal(4, report.Record.Scouts.Count);
        // The host logs the report notice too.
        Assert.Contains("[Notice] " + Strings.ReportArrived, Log);
    }

    [Fact]
    public void Back_at_the_airport_without_an_end_the_run_is_filed_as_returned()
    {
        Island();
        Host.Run(3f);
        // Leaving the island without RPCEndGame still files a report, with the Returned ending and
        // all four scouts.
        GameHandler.IsOnIsland = false;
        Host.Run(1f);

        Assert.Equal(RunEnding.Returned, RoomReport.Ending);
        Assert.Equal(4, RoomReport.Record.Scouts.Count);
        Assert.Contains("[Notice] " + Strings.ReportArrived, Log);
    }

    [Fact]
    public void A_client_is_told_of_the_report_once_off_the_island()
    {
        // Here the local player joins as a client instead of through Start. Scout 1 is already in
        // the room, and the local player joins as Scout 2; both have protocol 4 in their
        // properties.
        Host.Load(ConfigFolder);
        Host.OpenAirport();
        Photon.Pun.StandIn.AddPlayer("Scout 1", "scout-1", new Hashtable { ["BetterCoop.Protocol"] = 4, ["BetterCoop.Version"] = "0.7.1" });
        Photon.Pun.StandIn.JoinRoom("Scout 2", "scout-2", new Hashtable { ["BetterCoop.Protocol"] = 4 });
        GameHandler.IsOnIsland = true;
        Host.SpawnCharacters();
        // A one-pair record of 60 s built by hand, delivered as if actor 1 had written the report
        // to the room.
        var record = new CarryRecord();
        record.Count(new[] { new PairSample("scout-1", "Scout 1", "scout-2", "Scout 2", alive: true, height: 0) }, 60, 0, "SHORE");
        Photon.Pun.StandIn.ReceiveProperties(1, 0, new Hashtable { ["BetterCoop.Report"] = new RunReport(RunEnding.Summit, 60, record).Encode() });
        Host.Run(1f);
        // The notice is held back while the player is still on the island.
        Assert.DoesNotContain(Strings.ReportArrived, Log);

        GameHandler.IsOnIsland = false;
        Host.Run(1f);
        // Once off the island, the notice appears exactly once, even though frames keep running.
        Assert.Single(Log.Split('\n'), line => line.Contains(Strings.ReportArrived));
    }

    [Fact]
    public void The_roster_ranks_the_carry_record_and_fades_a_leaver()
    {
        var (_, pairs) = Island();
        // The pair holding actor 1, the local host, stays. The other pair's carrier leaves after 5
        // s.
        var stays = pairs.Pairs.First(p => p.Carrier == 1 || p.Rider == 1);
        var leaves = pairs.Pairs.First(p => p != stays);
        Host.Run(5f);
        Photon.Pun.StandIn.RemovePlayer(leaves.Carrier);
        Host.Run(16f);
        var roster = Roster();

        var rows = Lines(roster, Strings.HeadScout);
        // Rows are ranked by the carry record. The staying carrier comes first with 21 s (5 s
        // before the leave plus 16 s after it). The leaver's carrier, marked Left, comes next,
        // followed by the riders.
        Assert.Equal(new[] { $"Scout {stays.Carrier}", Strings.Left($"Scout {leaves.Carrier}"), $"Scout {stays.Rider}", $"Scout {leaves.Rider}" },
            rows.Select(r => r[0].text));
        // Only the leaver's row fades to 0.45 alpha; its rider stays at full alpha.
        Assert.Equal(new[] { 1f, 0.45f, 1f, 1f }, rows.Select(r => r[0].GetComponentInParent<CanvasGroup>().alpha));
        Assert.Equal(Strings.Duration(21), rows[0][1].text);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Read_report_shows_the_ending_time_badges_segment_pairs_and_record()
    {
        var (bodies, pairs) = Island();
        Host.Run(5f);
        MapHandler.CurrentSegmentNumber = Segment.Tropics;
        Host.Run(5f);
        bodies[0].photonView.RPC("RPCEndGame", RpcTarget.All);
        Host.Run(1f);
        var roster = Roster();
        // The cell after Read report in the roster shows the ending and the duration, 5 + 5 + 1 =
        // 11 s.
        var read = roster.GetComponentsInChildren<TMP_Text>().Single(t => t.text == Strings.MenuReadReport);
        var rosterTexts = Texts(roster.transform);
        Assert.Equal(Strings.Then(Strings.EndingName(RunEnding.Lost), Strings.Duration(11)), rosterTexts[rosterTexts.IndexOf(Strings.MenuReadReport) + 1]);
        // The StampControl two levels above the text opens the report. Clicking it and running 2 s
        // brings up RunReportPage.
        read.transform.parent.parent.GetComponentInChildren<StampControl>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
        Host.Run(2f);

        var page = Object.FindAnyObjectByType<RunReportPage>();
        var texts = Texts(page.transform);
        Assert.Equal(Strings.EndingName(RunEnding.Lost), texts[texts.IndexOf(Strings.ReportEnding) + 1]);
        Assert.Equal(Strings.Duration(11), texts[texts.IndexOf(Strings.ReportRunTime) + 1]);
        // Both carriers carried as long: the first pair's carrier, counted first, wins.
        var carrier = pairs.Pairs[0].Carrier;
        Assert.Equal(new[] { Strings.BadgeName(MeritBadgeKind.SteadyBack), $"Scout {carrier}", Strings.BadgeAmount(MeritBadgeKind.SteadyBack, 11) },
            texts.SkipWhile(t => t != Strings.BadgeName(MeritBadgeKind.SteadyBack)).Take(3));
        // Only the badges with a face texture are checked, by their row names and in this order.
        Assert.Equal(new[] { "SteadyBack", "ComfyPassenger", "BestBuddies" },
            page.GetComponentsInChildren<RawImage>().Where(i => i.name == "Face" && i.texture != null).Select(i => i.transform.parent.parent.name));
        // The first pair has one line for each segment, so two lines in all.
        Assert.Equal(2, Lines(page, Strings.HeadPair).Count(r => r[0].text == Strings.Carries($"Scout {carrier}", $"Scout {pairs.Pairs[0].Rider}")));
        Assert.Contains("TROPICS", texts);
        Assert.Equal(4, Lines(page, Strings.HeadScout).Count);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    /// <summary>On the island with the others, their characters spawned and the pairs formed.</summary>
    private (List<Character>, PairingResult) Island(int others = 3)
    {
        // LoadIslandMaster moves the host onto the island. A second of frames lets the plug-in
        // form the pairs before PairRoster is read.
        Start(others).LoadIslandMaster();
        var bodies = Host.SpawnCharacters();
        Host.Run(1f);
        return (bodies, PairRoster.Read());
    }

    private static List<string> Texts(Transform root) =>
        root.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();

    /// <summary>The body lines of each table headed by this column, cell by cell.</summary>
    private static List<TMP_Text[]> Lines(Component page, string head) =>
        page.GetComponentsInChildren<TMP_Text>().Where(t => t.text == head && t.name == "Cell")
            .SelectMany(h => h.transform.parent.parent.Find("Body").Cast<Transform>())
            .Where(line => line.gameObject.activeSelf)
            .Select(line => line.GetComponentsInChildren<TMP_Text>()).ToList();

    /// <summary>The pause menu as the game builds it, and its Roster button pressed.</summary>
    private static RosterPage Roster()
    {
        // Builds only the parts of the pause menu the plug-in uses: a Main page with Resume and
        // Settings, and a Controls page with Back, each button carrying a TextMeshPro label.
        var menu = new GameObject("PauseMenu", typeof(RectTransform), typeof(Canvas)).AddComponent<PauseMenuHandler>();
        Button Button(string name, Component parent)
        {
            var button = new GameObject(name, typeof(RectTransform)).AddComponent<Button>();
            button.transform.SetParent(parent.transform, false);
            new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(button.transform, false);
            return button;
        }
        var main = new GameObject("Main", typeof(RectTransform)).AddComponent<PauseMenuMainPage>();
        main.transform.SetParent(menu.transform, false);
        (main.m_resumeButton, main.m_settingsButton) = (Button("Resume", main), Button("Settings", main));
        var controls = new GameObject("Controls", typeof(RectTransform)).AddComponent<PauseMenuControlsPage>();
        controls.transform.SetParent(menu.transform, false);
        controls.backButton = Button("Back", controls);
        menu.currentPage = main;
        // One frame lets the plug-in add its own button to the main page; that button's name ends
        // with Strings.Roster.
        Host.Run(Host.Frame);
        main.GetComponentsInChildren<Button>().Single(b => b.name.EndsWith(Strings.Roster)).onClick.Invoke();
        // Two seconds let the page open before it is looked up.
        Host.Run(2f);
        return Object.FindAnyObjectByType<RosterPage>();
    }
}
