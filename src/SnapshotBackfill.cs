using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealShipIcons
{
    // Captures vessels that are not loaded, using their saved state.
    // One host per scene: Space Center, Tracking Station and Flight.
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class SnapshotBackfillSpaceCentre : SnapshotBackfill { }

    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class SnapshotBackfillTrackingStation : SnapshotBackfill { }

    // Flight-scene backfill ticks slower and waits for calm frames — see InFlight.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SnapshotBackfillFlight : SnapshotBackfill
    {
        protected override bool InFlight { get { return true; } }
    }

    // Works from ProtoVessels. Each tick at most one missing icon is rendered and cached;
    // loaded vessels are left to the live path.
    public abstract class SnapshotBackfill : MonoBehaviour
    {
        private float nextTick;
        private bool warned;
        // Static, so attempts are remembered across the host scenes of the same save.
        private static string attemptedSave;
        private static readonly HashSet<Guid> Attempted = new HashSet<Guid>();

        // Forgets all attempts, e.g. before another save loads.
        public static void ResetAttempted()
        {
            Attempted.Clear();
        }

        // The Flight host ticks slower and skips frames until flight globals are ready.
        protected virtual bool InFlight { get { return false; } }

        private void Start()
        {
            Settings.EnsureLoaded();
            // The first tick waits 2 s, so the scene can finish setting up first.
            nextTick = Time.realtimeSinceStartup + 2f;
            // The attempt set is static and survives scene changes. Attempts from one save are
            // therefore not carried into another.
            if (attemptedSave != HighLogic.SaveFolder)
            {
                Attempted.Clear();
                attemptedSave = HighLogic.SaveFolder;
            }
        }

        private void Update()
        {
            if (!Settings.Backfill || !Settings.Enabled) return;
            float now = Time.realtimeSinceStartup;
            if (now < nextTick) return;
            // The next tick is scheduled before the readiness checks. A frame that is skipped
            // still waits a full interval before retrying.
            nextTick = now + (InFlight ? 0.6f : 0.2f);
            // In flight, wait until flight globals are ready and the frame is calm.
            if (InFlight && (!FlightGlobals.ready || Time.deltaTime > 0.05f)) return;

            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.flightState == null) return;
            List<ProtoVessel> protos = HighLogic.CurrentGame.flightState.protoVessels;
            if (protos == null) return;

            for (int i = 0; i < protos.Count; i++)
            {
                ProtoVessel proto = protos[i];
                if (proto == null || proto.vesselID == Guid.Empty) continue;
                if (Attempted.Contains(proto.vesselID)) continue;
                if (!Settings.ShouldCapture(proto.vesselType)) continue;

                Vessel live = proto.vesselRef;
                if (live != null && live.loaded) continue; // live path owns it

                // A vessel that already has a current cached icon needs no render.
                if (IconCache.HasCurrent(proto.vesselID)) continue;

                // The vessel is marked before rendering. A throwing render or a null result is
                // then not retried for this save.
                Attempted.Add(proto.vesselID);
                try
                {
                    SnapshotResult result = SnapshotRenderer.RenderProto(proto);
                    if (result != null) IconCache.Store(proto.vesselID, result);
                }
                catch (Exception ex)
                {
                    if (!warned)
                    {
                        warned = true; // with many affected vessels, do not flood the log
                        Log.Error("Backfill failed (further failures are not logged): " + ex);
                    }
                }
                // Returning after one vessel also means the flush below only runs on a tick where
                // nothing was left to render.
                return; // one per tick
            }

            // Nothing left to render in this host scene: persist what it produced.
            IconCache.FlushDirty(false);
        }

        private void OnDestroy()
        {
            // Writes whatever is still unsaved when the host scene goes away, including work from
            // ticks that never reached the flush in Update.
            IconCache.FlushDirty(true);
        }
    }
}
