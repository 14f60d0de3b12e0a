/*
 * Starts the shared SnapshotBackfill behaviour in the space centre, tracking station and flight
 * scenes, anew on each scene entry. Only flight reports InFlight.
 */
namespace RealShipIcons
{
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class SnapshotBackfillSpaceCentre : SnapshotBackfill { }

    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class SnapshotBackfillTrackingStation : SnapshotBackfill { }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SnapshotBackfillFlight : SnapshotBackfill { protected override bool InFlight { get { return true; } } }
}
