/*
 * Runs an IconSwapper late in Unity's execution order in the flight and tracking-station scenes;
 * only the tracking station enables ScanList.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RealShipIcons {
  [KSPAddon(KSPAddon.Startup.Flight, false)]
  [DefaultExecutionOrder(32000)]
  public class SnapshotIconSwapperFlight : IconSwapper {
  }

  [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
  [DefaultExecutionOrder(32000)]
  public class SnapshotIconSwapperTrackingStation : IconSwapper {
    protected override bool ScanList => true;
  }
}
