/*
 * Keeps the host's running carry record for a run and turns it into a Run Report when the run
 * ends. Begin seeds the record into a properties table and Sample adds one timed slice of every
 * Pair on each call, pushing the encoded record into the room every fifteen seconds or whenever
 * the Pairs change. A run ends either through EndRun, which catches the game's end-of-game call
 * and files Summit or Lost, or through EndIfUnreported, which files Returned; the reported flag
 * lets only one of them write. Every client reads the shared record and report through cached
 * decodes, and Tick announces a newly landed report once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BetterCoop.Features
{
    /// <summary>
    /// Keeps the Host's record of the run - who carried whom, and how high - and files a
    /// Run Report when the run ends.
    /// </summary>
    [HarmonyPatch]
    [HarmonyWrapSafe]
    internal static class CarryRecords
    {
        /// <summary>
        /// Longest gap, in real seconds, between room writes of the record while the Pairs stay the
        /// same.
        /// </summary>
        private const float ShareSeconds = 15f;
        /// <summary>
        /// Cap on the run time one sample may count, so a long pause between samples adds at most
        /// two seconds.
        /// </summary>
        private const float MostPerSample = 2f;
        /// <summary>
        /// Scales a world-space height into the metres stored in samples: a hip height of 100 is
        /// recorded as 160.
        /// </summary>
        private const double MetresPerUnit = 1.6;
        private const string RecordKey = "BetterCoop.Record";
        private const string ReportKey = "BetterCoop.Report";

        /// <summary>
        /// The host's in-memory record; when null, the next Sample or Write rebuilds it from the
        /// room property, or starts a fresh one.
        /// </summary>
        private static CarryRecord hostCopy;
        private static double lastSample;
        private static float nextShare;
        private static bool reported;

        /// <summary>Time since the run started, or zero outside a run.</summary>
        private static double RunClock =>
            RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : 0f;

        /// <summary>
        /// Pairs of rescuer and rescued actor numbers already logged, so each rescue is logged once
        /// rather than on every sample.
        /// </summary>
        private static readonly HashSet<(int Rescuer, int Rescued)> Rescuing = new();
        /// <summary>
        /// The Pair list last written to the room, in the same "carrier&gt;rider" form built in
        /// Sample.
        /// </summary>
        private static string sharedPairs = string.Empty;

        private static object Room(string key) =>
            Net.RoomProtocol.Get(key);

        private static string IdOf(int actor) =>
            Net.KnownPlayers.UserIdOf(actor) ?? $"#{actor}";

        private static string NameOf(int actor) => Net.KnownPlayers.NameOf(actor);

        public static CarryRecord Shared
        {
            get
            {
                object raw = Net.RoomProtocol.Get(RecordKey);

                // Decodes again only when the room holds a different object for the key, so
                // repeated reads between property changes reuse one decode.
                if (!ReferenceEquals(raw, readRecordFrom))
                {
                    readRecordFrom = raw;
                    readRecord = CarryRecord.Decode(raw);
                }

                return readRecord;
            }
        }

        public static RunReport Report
        {
            get
            {
                object raw = Net.RoomProtocol.Get(ReportKey);

                if (!ReferenceEquals(raw, readReportFrom))
                {
                    readReportFrom = raw;
                    readReport = RunReport.Decode(raw);
                }

                return readReport;
            }
        }

        private static object readRecordFrom;
        private static CarryRecord readRecord;
        private static object readReportFrom;
        private static RunReport readReport;

        private static bool reportUntold;

        /// <summary>Beginning a run clears what the last one left behind.</summary>
        public static void Begin(Hashtable properties)
        {
            hostCopy = new CarryRecord();
            reported = false;
            lastSample = RunClock;
            nextShare = Time.unscaledTime + ShareSeconds;

            properties[RecordKey] = hostCopy.Encode();
            properties[ReportKey] = null;
        }

        /// <summary>Takes one sample of the Pairs.</summary>
        public static void Sample(PairingResult current)
        {
            float now = Time.unscaledTime;
            double clock = RunClock;
            // Run time since the last sample, capped: samples at clock 100 and then 105 count 2
            // seconds, not 5.
            float realSeconds = (float)Math.Min(clock - lastSample, MostPerSample);
            lastSample = clock;

            // lastSample has already moved on, so time passing after a report, or with a stalled
            // clock, is skipped rather than counted later.
            if (reported || realSeconds <= 0f)
            {
                return;
            }

            // Prefers the host copy, then the record already in the room, so a host without a
            // local copy carries on from the shared one.
            CarryRecord record = hostCopy ?? CarryRecord.Decode(Room(RecordKey)) ?? new CarryRecord();
            hostCopy = record;

            var samples = new List<PairSample>();

            foreach (Pair pair in current.Pairs)
            {
                // A Pair whose Carrier has no Character in the scene adds no sample this time.
                if (!PairRoster.TryGetCharacter(pair.Carrier, out Character carrier))
                {
                    continue;
                }

                samples.Add(new PairSample(IdOf(pair.Carrier), NameOf(pair.Carrier), IdOf(pair.Rider), NameOf(pair.Rider),
                    alive: !carrier.data.dead,
                    height: carrier.HipPos().y * MetresPerUnit,
                    passedOut: carrier.data.passedOut || carrier.data.fullyPassedOut));
            }

            Segment segment = MapHandler.CurrentSegmentNumber;
            record.Count(samples, Rescuers(), realSeconds, (int)segment, TitleOf(segment));

            // Pairs 3 carrying 5 and 7 carrying 2 give "3>5,7>2"; any change in this text forces
            // an immediate room write.
            string sharedNow = string.Join(",", current.Pairs.Select(p => $"{p.Carrier}>{p.Rider}"));

            if (now >= nextShare || sharedNow != sharedPairs)
            {
                nextShare = now + ShareSeconds;
                sharedPairs = sharedNow;

                Net.RoomWrites.Set(new Hashtable { [RecordKey] = record.Encode() });
            }
        }

        /// <summary>Players carrying home a passed-out Character that is not their own partner.</summary>
        private static List<(string Id, string Name)> Rescuers()
        {
            var rescuers = new List<(string, string)>();

            foreach (Character other in Character.AllCharacters)
            {
                if (other == null || other.isBot || other.data.dead)
                {
                    continue;
                }

                Character carried = other.data.carriedPlayer;

                if (carried == null || carried.data.dead)
                {
                    continue;
                }

                if (!carried.data.passedOut && !carried.data.fullyPassedOut)
                {
                    continue;
                }

                // A Carrier carrying its own Rider is no rescue.
                if (PairRoster.TryGetPartner(other, out Character partner) && partner == carried)
                {
                    continue;
                }

                int actor = PairRoster.ActorOf(other);

                if (Rescuing.Add((actor, PairRoster.ActorOf(carried))))
                {
                    Plugin.Verbose($"Counting a rescue: {other.characterName} ({PairRoster.RoleOf(other)}) carries {carried.characterName}.");
                }

                PairRole role = PairRoster.RoleOf(other);

                // Among Pair members only a Rider credits a rescue, and then to both members of
                // its Pair; a Carrier carrying someone else credits nobody here. A player outside
                // any Pair is credited only for carrying a Pair member.
                if (role != PairRole.None)
                {
                    if (role == PairRole.Rider && PairRoster.TryGetPair(other, out Pair pair))
                    {
                        rescuers.Add((IdOf(pair.Carrier), NameOf(pair.Carrier)));
                        rescuers.Add((IdOf(pair.Rider), NameOf(pair.Rider)));
                    }
                }
                else if (PairRoster.RoleOf(carried) != PairRole.None)
                {
                    rescuers.Add((IdOf(actor), NameOf(actor)));
                }
            }

            return rescuers;
        }

        /// <summary>A run that ends without a Report is filed as Returned.</summary>
        public static void EndIfUnreported(Hashtable properties)
        {
            // Only a record that exists and has counted something is filed, so a run with nothing
            // recorded leaves no report.
            if (!reported && hostCopy is { IsEmpty: false })
            {
                Write(RunEnding.Returned, properties);
            }

            hostCopy = null;
            reported = false;
        }

        /// <summary>Summit or Wipeout is recognisable the instant it happens, and is written with the whole of the run.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPCEndGame")]
        private static void EndRun()
        {
            // Only the master client files, once per run, and only while a Pair roster can be
            // read.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || reported || PairRoster.Read() is not { } current)
            {
                return;
            }

            // A last sample takes in the moments just before the end.
            Sample(current);

            // Summit when any Character meets the win condition; otherwise the ending is filed as
            // Lost.
            bool summit = Character.AllCharacters.Any(c => c != null && Character.CheckWinCondition(c));

            var properties = new Hashtable();
            Write(summit ? RunEnding.Summit : RunEnding.Lost, properties);
            Net.RoomWrites.Set(properties);
        }

        private static void Write(RunEnding ending, Hashtable properties)
        {
            CarryRecord record = hostCopy ?? CarryRecord.Decode(Room(RecordKey)) ?? new CarryRecord();
            // Run length for the report, zero when no RunManager exists.
            double seconds = RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : 0f;

            // Write only fills the given table; the caller sends it, as EndRun does, or merges it
            // into its own write.
            properties[RecordKey] = record.Encode();
            properties[ReportKey] = new RunReport(ending, seconds, record).Encode();

            // Blocks any later Sample, EndRun or EndIfUnreported from filing a second report for
            // this run.
            reported = true;
            Plugin.Verbose($"Wrote the Run Report: {ending}, {seconds:F0} s, {record.Scouts.Count} scout(s).");
        }

        /// <summary>Notices the Report landing.</summary>
        public static void OnRoomPropertiesChanged(Hashtable changed)
        {
            if (Net.RoomProtocol.Readable && changed.ContainsKey(ReportKey))
            {
                // A report set to null, as Begin does, clears a pending announcement instead of
                // raising one.
                reportUntold = changed[ReportKey] != null;
            }
        }

        /// <summary>
        /// A landed Report is announced the first time the local player can see it.
        /// </summary>
        public static void Tick()
        {
            // Waits until the player is in a room, off the island, has a Character and the report
            // decodes; until then the flag stays set for a later tick.
            if (!reportUntold || !PhotonNetwork.InRoom || GameHandler.IsOnIsland || Character.localCharacter == null || Report == null)
            {
                return;
            }

            reportUntold = false;
            CoopNotice.Show(NoticeKind.Telegram, Strings.ReportArrived);
        }

        /// <summary>A new host starts counting from now.</summary>
        public static void OnLeaderChanged()
        {
            // Drops the local copy so the new host's first Sample takes over the shared record,
            // and restarts the sample clock so the handover gap is not counted.
            hostCopy = null;
            lastSample = RunClock;
        }

        /// <summary>The title of a map segment, by the biome currently loaded.</summary>
        internal static string TitleOf(Segment segment)
        {
            // Without a MapHandler the biome reads as Shore, so Tropics and Alpine fall back to
            // their plain titles.
            Biome.BiomeType biome = Zorro.Core.Singleton<MapHandler>.Instance != null
                ? Zorro.Core.Singleton<MapHandler>.Instance.GetCurrentBiome() : Biome.BiomeType.Shore;

            // Roots and Mesa share a segment with Tropics and Alpine and are told apart only by
            // the loaded biome; any other segment value reads as "NADIR".
            return segment switch
            {
                Segment.Beach => "SHORE",
                Segment.Tropics => biome == Biome.BiomeType.Roots ? "ROOTS" : "TROPICS",
                Segment.Alpine => biome == Biome.BiomeType.Mesa ? "MESA" : "ALPINE",
                Segment.Caldera => "CALDERA",
                Segment.TheKiln => "THE KILN",
                Segment.Peak => "PEAK",
                _ => "NADIR",
            };
        }

        /// <summary>
        /// Leaving a room clears the host copy and both flags, so nothing carries into the next
        /// room.
        /// </summary>
        public static void OnLeftRoom()
        {
            hostCopy = null;
            reported = false;
            reportUntold = false;
        }
    }
}
