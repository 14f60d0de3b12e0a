/*
 * Chooses and photographs at most one loaded vessel per scan during Flight, using per-vessel
 * real-time stamps kept in three dictionaries keyed by vessel id. Update turns map openings,
 * static refresh requests and engine ignitions into urgency times, then scores every eligible
 * vessel and passes the highest scorer to Capture, which renders it through SnapshotRenderer and
 * stores the result in IconCache. Game events add urgency after a modification, photograph a
 * vessel as it goes on rails, and on leaving Flight sweep all settled vessels once before setting
 * leaving, which stops all later scans and animation. A separate path re-renders the visible
 * active vessel for the plume animation at an interval it adapts to its own cost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace RealShipIcons
{
    /// <summary>
    /// Decides which vessel to photograph next, once every 0.25 s.
    /// The budget is spent on the vessel whose snapshot is most overdue:
    /// one refresh setting covers many vessels, because what really matters
    /// is a maximum age per vessel.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class VesselCapturer : MonoBehaviour
    {
        /// <summary>
        /// Real time at which Score first met each vessel; never cleared here, so Settled always
        /// measures from the first sighting in this instance.
        /// </summary>
        private readonly Dictionary<Guid, float> firstSeen   = new Dictionary<Guid, float>();
        /// <summary>
        /// Time of the last Capture attempt, set even when rendering fails or yields nothing;
        /// emptied when the refresh generation changes.
        /// </summary>
        private readonly Dictionary<Guid, float> lastCapture = new Dictionary<Guid, float>();
        /// <summary>
        /// Time from which a vessel scores as urgent; it may lie in the future, as with a thrust or
        /// modification delay, and Capture removes the entry.
        /// </summary>
        private readonly Dictionary<Guid, float> urgentAt    = new Dictionary<Guid, float>();

        private const float SettleSeconds = 1f; // from first sight of a vessel

        private const float ScanInterval = 0.25f;
        /// <summary>
        /// Static so other code can queue requests without a reference to this add-on; Update
        /// copies them into urgentAt and empties the list.
        /// </summary>
        private static readonly List<Guid> pendingRefresh = new List<Guid>();
        /// <summary>
        /// Incremented by RequestRefreshAll; Update compares it with seenGeneration and clears the
        /// capture and urgency times when they differ.
        /// </summary>
        private static int refreshGeneration;
        private int seenGeneration;

        /// <summary>Marks every cached snapshot as outdated.</summary>
        public static void RequestRefreshAll() { refreshGeneration++; }

        /// <summary>Asks for one vessel to be photographed again as soon as possible.</summary>
        public static void RequestRefresh(Guid id)
        {
            // The Contains check keeps the list free of duplicates.
            if (!pendingRefresh.Contains(id)) pendingRefresh.Add(id);
        }

        /// <summary>
        /// Starts far in the past so the first ignition is never held back by the 1.5 s cooldown in
        /// CheckThrust.
        /// </summary>
        private float lastThrustPhoto = -100f;
        /// <summary>
        /// Setting this to 0 makes the next Update scan at once instead of waiting for the
        /// interval.
        /// </summary>
        private float nextScan;
        private float nextAnim;
        /// <summary>
        /// Map state of the previous frame, so only the switch into the map counts.
        /// </summary>
        private bool wasMap;
        /// <summary>
        /// Set once when a scene load is requested and never cleared here; from then on Update
        /// neither scans nor animates.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// Shared by the normal and the animated capture, so only the first failure from either
        /// path is logged.
        /// </summary>
        private bool warnedFailure;

        // Plume animation of the active vessel.
        private int animStable;
        private float nextThrustCheck;
        private Guid thrustId;
        private bool wasThrusting;

        private struct IdleCrop
        {
            public float Crop;
            public int Parts;
        }
        /// <summary>
        /// Crop of the last idle snapshot per vessel, with its part count, used by CompFor.
        /// </summary>
        private readonly Dictionary<Guid, IdleCrop> idleCrop = new Dictionary<Guid, IdleCrop>();

        /// <summary>
        /// Every handler added here is removed in OnDestroy; the two lists must stay in step.
        /// </summary>
        private void Start()
        {
            Settings.EnsureLoaded();
            GameEvents.onVesselWasModified.Add(OnVesselModified);
            GameEvents.onVesselGoOnRails.Add(OnVesselGoOnRails);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
        }

        private void OnDestroy()
        {
            GameEvents.onVesselWasModified.Remove(OnVesselModified);
            GameEvents.onVesselGoOnRails.Remove(OnVesselGoOnRails);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            // In case we are torn down without a scene event: never lose changes.
            IconCache.FlushDirty(true);
        }

        private void Update()
        {
            if (!Settings.Enabled) return;
            // Real time keeps running under time warp and pause, so ages and delays are in real
            // seconds.
            float now = Time.realtimeSinceStartup;

            // Opening the map: the active vessel is photographed immediately.
            bool mapNow = MapView.MapIsEnabled;
            if (mapNow && !wasMap && FlightGlobals.ActiveVessel != null)
            {
                urgentAt[FlightGlobals.ActiveVessel.id] = now;
                nextScan = 0f;
            }
            wasMap = mapNow;

            if (pendingRefresh.Count > 0)
            {
                for (int i = 0; i < pendingRefresh.Count; i++)
                    urgentAt[pendingRefresh[i]] = now;
                pendingRefresh.Clear();
                nextScan = 0f;
            }

            // Thrust changes are only tracked while the map is open.
            if (Settings.Animated && !leaving && mapNow && now >= nextThrustCheck)
                CheckThrust(now);

            if (Settings.Animated && !leaving && now >= nextAnim)
                AnimateActive(now);

            if (leaving || now < nextScan) return;
            nextScan = now + ScanInterval;

            if (!FlightGlobals.ready) return;
            List<Vessel> vessels = FlightGlobals.Vessels;
            if (vessels == null) return;

            // A new generation empties lastCapture, so each settled vessel scores 500 and is
            // photographed again, one per scan.
            if (seenGeneration != refreshGeneration)
            {
                seenGeneration = refreshGeneration;
                lastCapture.Clear();
                urgentAt.Clear();
            }

            // With a start of 0 and a strict comparison, vessels that score 0 are never picked,
            // and on a tie the first in the list wins.
            Vessel best = null;
            float bestScore = 0f;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                if (!Eligible(v)) continue;
                // Score also records the first sighting, so it must run for every eligible vessel
                // on each scan.
                float score = Score(v, now);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = v;
                }
            }
            if (best != null) Capture(best, now);

            IconCache.FlushDirty(false); // write pending changes to disk
        }

        // ---- thrust and plume animation ----

        // True when any ignited engine module produces thrust.
        private static bool IsThrusting(Vessel v)
        {
            // A threshold of 0.01 treats tiny residual thrust as idle.
            if (v == null || v.parts == null) return false;
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null || p.Modules == null) continue;
                for (int m = 0; m < p.Modules.Count; m++)
                {
                    var engine = p.Modules[m] as ModuleEngines;
                    if (engine != null && engine.EngineIgnited && engine.finalThrust > 0.01f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>Photographs the ship shortly after it starts thrusting, so
        /// the icon shows the ignition with its flame.</summary>
        private void CheckThrust(float now)
        {
            nextThrustCheck = now + 0.2f;
            Vessel a = FlightGlobals.ActiveVessel;
            if (!FlightGlobals.ready || a == null || !Eligible(a)) return;
            bool thrusting = IsThrusting(a);
            // On a switch of the active vessel only its state is recorded, so switching to a ship
            // that is already burning takes no photo.
            if (thrustId != a.id) { thrustId = a.id; wasThrusting = thrusting; return; }
            if (thrusting == wasThrusting) return;
            wasThrusting = thrusting;
            // Only an off-to-on change triggers, at most once per 1.5 s; ignition at t = 10 makes
            // the vessel urgent from 10.3.
            if (!thrusting || now - lastThrustPhoto < 1.5f) return;
            lastThrustPhoto = now;
            urgentAt[a.id] = now + 0.3f;
            nextScan = 0f;
        }

        /// <summary>Re-photographs the visible active ship at the configured
        /// plume frame rate (Settings.Animated), adapting its own interval to
        /// the measured capture cost against Settings.AnimatedBudget.</summary>
        private void AnimateActive(float now)
        {
            // The rate is floored at 1 fps, so this interval is at most 1 s; at 10 fps it is 0.1
            // s.
            float minInterval = 1f / Mathf.Max(1f, Settings.AnimatedFps);
            nextAnim = now + minInterval;          // set first: an exception must not retry at once
            if (!FlightGlobals.ready || !MapView.MapIsEnabled) return;
            // A frame longer than 0.1 s means the game has just stalled, so the render is skipped.
            if (Time.unscaledDeltaTime > 0.1f) return;     // just resumed after a hitch
            Vessel a = FlightGlobals.ActiveVessel;
            if (!Eligible(a) || !Settled(a, now)) return;
            if (!lastCapture.ContainsKey(a.id)) return;    // let the normal pass make the first photo
            if (IconSwapper.VisibleActiveId != a.id) return;
            try
            {
                var sw = Stopwatch.StartNew();
                SnapshotResult shot = SnapshotRenderer.RenderAnimated(a);
                if (shot == null) return;
                bool changed = IconCache.Store(a.id, shot);
                float elapsed = (float)sw.Elapsed.TotalSeconds;
                // An unchanged picture several frames in a row slows down to once a second.
                animStable = changed ? 0 : animStable + 1;
                // Render cost divided by the budget sets the pace: 12 ms with a budget of 0.05
                // gives 0.24 s, above the 0.1 s of 10 fps; the budget is floored at 0.005.
                float interval = Mathf.Max(minInterval,
                    elapsed / Mathf.Max(0.005f, Settings.AnimatedBudget));
                // After four unchanged frames in a row the interval is at least 1 s, until a
                // changed picture resets the count.
                if (animStable >= 4) interval = Mathf.Max(interval, 1f);
                nextAnim = now + interval;
            }
            catch (Exception e)
            {
                if (!warnedFailure) { warnedFailure = true; Log.Error("Animated snapshot failed (further failures are not logged): " + e); }
            }
        }

        // ---- scene events: always immediate, never the scan budget ----

        private void OnVesselModified(Vessel v)
        {
            // The vessel changed: photograph it again half a second later.
            if (v != null) urgentAt[v.id] = Time.realtimeSinceStartup + 0.5f;
        }

        /// <summary>
        /// Captures directly, skipping the score and the scan interval.
        /// </summary>
        private void OnVesselGoOnRails(Vessel v)
        {
            // The vessel is still loaded: the last moment it can be photographed.
            if (leaving || !Eligible(v)) return;
            float now = Time.realtimeSinceStartup;
            if (!Settled(v, now)) return;
            Capture(v, now);
        }

        private void OnSceneLoadRequested(GameScenes scene)
        {
            if (leaving) return;
            // Leaving Flight: photograph every settled vessel that was not
            // photographed in the last two seconds.
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.Vessels != null)
            {
                float now = Time.realtimeSinceStartup;
                List<Vessel> vessels = FlightGlobals.Vessels;
                for (int i = 0; i < vessels.Count; i++)
                {
                    Vessel v = vessels[i];
                    if (!Eligible(v) || !Settled(v, now)) continue;
                    float last;
                    // A vessel with no capture time, or one at least 2 s old, is photographed.
                    if (!lastCapture.TryGetValue(v.id, out last) || now - last >= 2f)
                        Capture(v, now);
                }
            }
            // Set only after the sweep, because Capture is still needed inside it.
            leaving = true;
            IconCache.FlushDirty(true);
        }

        // ---- selection ----

        private static bool Eligible(Vessel v)
        {
            // Unloaded, partless, rootless or dead vessels cannot be rendered and are skipped.
            if (v == null || !v.loaded || v.parts == null || v.parts.Count == 0 || v.rootPart == null) return false;
            if (v.state == Vessel.State.DEAD) return false;
            if (!Settings.ShouldCapture(v.vesselType)) return false;
            // Not while the player looks out from inside the active vessel (IVA).
            if (v == FlightGlobals.ActiveVessel && CameraManager.Instance != null
                && CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA) return false;
            return true;
        }

        /// <summary>
        /// A vessel that Score has never met counts as unsettled.
        /// </summary>
        private bool Settled(Vessel v, float now)
        {
            float since;
            return firstSeen.TryGetValue(v.id, out since) && now - since >= SettleSeconds;
        }

        /// <summary>
        /// Scores fall in tiers: 0 while unseen or unsettled or not yet due, 1000 plus the wait
        /// when urgent, 500 when never photographed, else age over refresh time, which is at least
        /// 1.
        /// </summary>
        private float Score(Vessel v, float now)
        {
            float since;
            if (!firstSeen.TryGetValue(v.id, out since))
            {
                firstSeen[v.id] = now;
                return 0f;
            }
            if (now - since < SettleSeconds) return 0f;

            float urgent;
            if (urgentAt.TryGetValue(v.id, out urgent) && now >= urgent)
                return 1000f + (now - urgent);

            float last;
            if (!lastCapture.TryGetValue(v.id, out last)) return 500f;

            // Vessels other than the active one age three times slower: with RefreshSeconds 60 and
            // RefreshMul 1 their refresh is 180 s, and 270 s since the last capture scores 1.5.
            float refresh = Settings.RefreshSeconds * Settings.RefreshMul * (v == FlightGlobals.ActiveVessel ? 1f : 3f);
            float overdue = now - last;
            return overdue < refresh ? 0f : overdue / refresh;
        }

        // ---- capture ----

        // Plume compensation: the crop of a snapshot taken while the ship is idle
        // is remembered; while it thrusts with the same number of parts, a crop
        // larger than that gives a factor between 1.05 and 3, otherwise 1.
        private float CompFor(Vessel v, SnapshotResult shot)
        {
            // Worked case: idle crop 2.0, thrusting crop 2.6 gives 1.3; thrusting crop 2.05 gives
            // 1.025, below 1.05, so 1.
            if (shot.Crop <= 0.001f || v.parts == null) return 1f;
            if (!IsThrusting(v))
            {
                idleCrop[v.id] = new IdleCrop { Crop = shot.Crop, Parts = v.parts.Count };
                return 1f;
            }
            IdleCrop idle;
            // A change in part count makes the remembered idle crop useless until an idle shot is
            // taken again.
            if (!idleCrop.TryGetValue(v.id, out idle) || idle.Parts != v.parts.Count || idle.Crop <= 0.001f)
                return 1f;
            float rel = shot.Crop / idle.Crop;
            return rel < 1.05f ? 1f : Mathf.Min(rel, 3f);
        }

        private void Capture(Vessel v, float now)
        {
            // Stamped before rendering, so a failing or empty render waits for the normal refresh
            // instead of being retried on every scan.
            lastCapture[v.id] = now;
            urgentAt.Remove(v.id);
            try
            {
                var watch = Stopwatch.StartNew();
                SnapshotResult shot = SnapshotRenderer.Render(v, false);
                if (shot == null) { Log.Dbg("Nothing to photograph for '" + v.vesselName + "'."); return; }
                shot.Comp = CompFor(v, shot);
                IconCache.Store(v.id, shot);
                Log.Dbg("Photographed '" + v.vesselName + "' (" + v.parts.Count + " parts) in " + watch.ElapsedMilliseconds + " ms.");
            }
            catch (Exception e)
            {
                if (!warnedFailure) { warnedFailure = true; Log.Error("Snapshot failed (further failures are not logged): " + e); }
            }
        }
    }
}
