using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace RealShipIcons
{
    /// <summary>
    /// Keeps every loaded vessel fresh in the icon cache.
    ///
    /// Triggers:
    ///  - vessel modified: marked urgent, captured shortly afterwards
    ///  - go on rails:     captured right away
    ///  - scene exit:      every vessel not captured in the last 2s
    ///  - periodic scan    once per 0.25s, at most one capture each
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class VesselCapturer : MonoBehaviour
    {
        private const float SettleSeconds = 1f;
        private const float ScanInterval = 0.25f;

        // RequestRefreshAll is just a counter increment; the main-thread
        // scanner notices the change and clears its own capture
        // bookkeeping, forcing everything to be photographed.
        private static int refreshGeneration;
        private int seenGeneration;

        /// <summary>
        /// Set on the first scan that sees a vessel and never cleared, not even by a full refresh,
        /// so a settled vessel need not wait again.
        /// </summary>
        private readonly Dictionary<Guid, float> firstSeen = new Dictionary<Guid, float>();
        private readonly Dictionary<Guid, float> lastCapture = new Dictionary<Guid, float>();
        /// <summary>
        /// Holds the time from which a vessel counts as urgent, which may lie in the future (see
        /// OnVesselModified).
        /// </summary>
        private readonly Dictionary<Guid, float> urgentAt = new Dictionary<Guid, float>();
        private static readonly List<Guid> pendingRefresh = new List<Guid>();
        /// <summary>Just records the request; the next Update picks it up.</summary>
        public static void RequestRefresh(Guid id) { if (!pendingRefresh.Contains(id)) pendingRefresh.Add(id); }
        public static void RequestRefreshAll() { refreshGeneration++; }

        private float nextScan;
        private float nextAnim;
        private bool wasMap;
        private bool leaving;
        private bool warnedFailure;
        private int animStable; // consecutive re-renders with an unchanged hash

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
            IconCache.FlushDirty(true);
        }

        private void Update()
        {
            if (!Settings.Enabled) return;
            float t = Time.realtimeSinceStartup;

            // Entering the map: surface the active vessel right away.
            bool map = MapView.MapIsEnabled;
            if (map && !wasMap && FlightGlobals.ActiveVessel != null)
            {
                urgentAt[FlightGlobals.ActiveVessel.id] = t;
                // Zero forces the scan on this very frame instead of waiting out ScanInterval.
                nextScan = 0f;
            }
            wasMap = map;
            if (pendingRefresh.Count > 0)
            {
                for (int i = 0; i < pendingRefresh.Count; i++) urgentAt[pendingRefresh[i]] = t;
                pendingRefresh.Clear();
                nextScan = 0f;
            }

            // Animation runs before the scan throttle because it has its own pacing in nextAnim.
            if (Settings.Animated && !leaving && t >= nextAnim) AnimateActive(t);
            if (leaving || t < nextScan) return;
            // Set before the readiness checks, so while flight is not ready the scan is retried
            // only every 0.25s.
            nextScan = t + ScanInterval;
            if (!FlightGlobals.ready) return;
            var vessels = FlightGlobals.Vessels;
            if (vessels == null) return;

            // A full refresh was requested: forget every capture timestamp so
            // the whole fleet gets photographed again with the current rules.
            if (seenGeneration != refreshGeneration)
            {
                seenGeneration = refreshGeneration;
                lastCapture.Clear();
                urgentAt.Clear();
            }

            Vessel best = null;
            // Starting at zero means a score of 0 (unsettled or not yet due) never wins, and a
            // scan may capture nothing.
            float bestScore = 0f;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                if (!Eligible(v)) continue;
                float s = Score(v, t);
                if (s > bestScore) { bestScore = s; best = v; }
            }

            if (best != null) Capture(best, t);
            IconCache.FlushDirty(false);
        }

        /// <summary>Re-render the active snapshot while the map is open and its
        /// icon is visible. Skipped during a long main-thread frame; paced by
        /// the configured rate and time budget.</summary>
        private void AnimateActive(float now)
        {
            // The rate is floored at 1 per second; at 10 fps the period is 0.1s.
            float period = 1f / Mathf.Max(1f, Settings.AnimatedFps);
            nextAnim = now + period;
            if (!FlightGlobals.ready || !MapView.MapIsEnabled) return;
            // A frame longer than 0.1s skips this tick rather than adding render cost to it.
            if (Time.unscaledDeltaTime > 0.1f) return;

            Vessel active = FlightGlobals.ActiveVessel;
            if (!Eligible(active)) return;
            if (!Settled(active, now)) return;
            // Animation never produces the first icon; that comes from Capture.
            if (!lastCapture.ContainsKey(active.id)) return; // not photographed yet
            if (IconSwapper.VisibleActiveId != active.id) return;

            try
            {
                var sw = Stopwatch.StartNew();
                var result = SnapshotRenderer.RenderAnimated(active);
                if (result == null) return; // vanished for a moment; keep what we have
                bool changed = IconCache.Store(active.id, result);
                float cost = (float)sw.Elapsed.TotalSeconds;

                // Cost-aware pacing. Nothing visible is changing -> back off to
                // once a second instead of burning the configured rate on
                // identical re-renders. The wall-clock budget still applies
                // while something moves.
                animStable = changed ? 0 : animStable + 1;
                // The budget is floored at 0.005 so it cannot divide by zero. With a 0.004s
                // render, a 0.02 budget and a 0.1s period, next = max(0.1, 0.2) = 0.2s.
                float next = Mathf.Max(period, cost / Mathf.Max(0.005f, Settings.AnimatedBudget));
                // After four unchanged renders in a row, renders come at most once a second.
                if (animStable >= 4) next = Mathf.Max(next, 1f);
                nextAnim = now + next;
            }
            catch (Exception e)
            {
                if (!warnedFailure)
                {
                    warnedFailure = true;
                    Log.Error("Animated snapshot failed (further failures are not logged): " + e);
                }
            }
        }

        private void OnVesselModified(Vessel v)
        {
            if (v == null) return;
            // Each modification overwrites the mark, so a burst of changes is captured about 0.5s
            // after the last one.
            urgentAt[v.id] = Time.realtimeSinceStartup + 0.5f;
        }

        private void OnVesselGoOnRails(Vessel v)
        {
            if (leaving || !Eligible(v)) return;
            float now = Time.realtimeSinceStartup;
            // A vessel the scan has not yet seen is never settled, so it is not captured here.
            if (!Settled(v, now)) return;
            Capture(v, now);
        }

        private void OnSceneLoadRequested(GameScenes scene)
        {
            if (leaving) return;
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.Vessels != null)
            {
                float now = Time.realtimeSinceStartup;
                var vessels = FlightGlobals.Vessels;
                for (int i = 0; i < vessels.Count; i++)
                {
                    Vessel v = vessels[i];
                    if (!Eligible(v) || !Settled(v, now)) continue;
                    float prev;
                    // Skips vessels captured in the last 2s to keep scene exit short.
                    if (lastCapture.TryGetValue(v.id, out prev) && now - prev < 2f) continue;
                    Capture(v, now);
                }
            }
            // From here on neither scanning nor animation runs in this scene.
            leaving = true;
            IconCache.FlushDirty(true);
        }

        private static bool Eligible(Vessel v)
        {
            if (v == null || !v.loaded || v.parts == null || v.parts.Count == 0 || v.rootPart == null) return false;
            if (v.state == Vessel.State.DEAD) return false;
            if (!Settings.ShouldCapture(v.vesselType)) return false;
            // not while the active vessel is viewed from inside (IVA)
            if (v == FlightGlobals.ActiveVessel && CameraManager.Instance != null
                && CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA) return false;
            return true;
        }

        private bool Settled(Vessel v, float now)
        {
            float t;
            return firstSeen.TryGetValue(v.id, out t) && (now - t) >= SettleSeconds;
        }

        private float Score(Vessel v, float now)
        {
            float first;
            if (!firstSeen.TryGetValue(v.id, out first))
            {
                firstSeen[v.id] = now;
                return 0f;
            }
            if (now - first < SettleSeconds) return 0f;

            float urgent;
            // Urgent vessels start at 1000, above never-photographed ones (500); the one urgent
            // longest wins.
            if (urgentAt.TryGetValue(v.id, out urgent) && now >= urgent) return 1000f + (now - urgent);

            float last;
            if (!lastCapture.TryGetValue(v.id, out last)) return 500f; // never photographed
            // Vessels other than the active one refresh three times slower.
            float period = Settings.RefreshSeconds * Settings.RefreshMul * (v == FlightGlobals.ActiveVessel ? 1f : 3f);
            float age = now - last;
            // With RefreshSeconds 10 and RefreshMul 1, another vessel's period is 30s; at age 45
            // it scores 1.5, and before 30s it scores 0.
            return age >= period ? age / period : 0f;
        }

        private void Capture(Vessel v, float now)
        {
            // Stamped before rendering, so a failed or empty render is not retried until its next
            // period, and its urgent mark is gone.
            lastCapture[v.id] = now;
            urgentAt.Remove(v.id);
            try
            {
                var sw = Stopwatch.StartNew();
                SnapshotResult result = SnapshotRenderer.Render(v, false);
                if (result == null)
                {
                    Log.Dbg("Nothing to photograph for '" + v.vesselName + "'.");
                    return;
                }
                IconCache.Store(v.id, result);
                Log.Dbg("Photographed '" + v.vesselName + "' (" + v.parts.Count + " parts) in " + sw.ElapsedMilliseconds + " ms.");
            }
            catch (Exception e)
            {
                // Shared with AnimateActive: only the first failure from either path is logged.
                if (!warnedFailure)
                {
                    warnedFailure = true;
                    Log.Error("Snapshot failed (further failures are not logged): " + e);
                }
            }
        }
    }
}
