// Stand-in for the game (Assembly-CSharp): the toolbar (ApplicationLauncher), the tracking
// station's vessel list (SpaceTracking), input locks and the camera mode.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[Flags]
public enum ControlTypes : ulong
{
    CAMERACONTROLS = 1UL << 21
}

// Named locks on the player's controls.
public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes types, string lockID)
    {
        Locks[lockID] = types;
        return types;
    }

    public static void RemoveControlLock(string lockID)
    {
        Locks.Remove(lockID);
    }
}

// The flight camera's mode, as the host sets it.
public class CameraManager
{
    public enum CameraMode
    {
        Flight,
        Map,
        IVA
    }

    public static CameraManager Instance;

    public CameraMode currentCameraMode = CameraMode.Flight;
}

namespace KSP.UI.Screens
{
    // The toolbar: keeps the buttons added to it.
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes
        {
            SPACECENTER = 1,
            FLIGHT = 2,
            MAPVIEW = 4,
            TRACKSTATION = 32
        }

        public static ApplicationLauncher Instance;
        public static bool Ready;

        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton b = new ApplicationLauncherButton();
            b.onTrue = onTrue;
            b.onFalse = onFalse;
            b.VisibleInScenes = visibleInScenes;
            b.texture = texture;
            Buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
                Ready = false;
            }
        }
    }

    // A toggle button on the toolbar. Click turns it on or off and calls that callback.
    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse;
        public ApplicationLauncher.AppScenes VisibleInScenes;
        public Texture texture;
        public bool IsOn;

        public void SetTrue(bool makeCall = true)
        {
            IsOn = true;
            if (makeCall && onTrue != null) onTrue();
        }

        public void SetFalse(bool makeCall = true)
        {
            IsOn = false;
            if (makeCall && onFalse != null) onFalse();
        }

        public void Click()
        {
            if (IsOn) SetFalse(true);
            else SetTrue(true);
        }
    }

    // The tracking station's vessel list: one row per vessel, and the selected vessel.
    public class SpaceTracking : MonoBehaviour
    {
        public static SpaceTracking Instance;

        private Vessel selectedVessel;
        private List<TrackingStationWidget> vesselWidgets = new List<TrackingStationWidget>();
        private GameObject list;

        // Rows down the left of the screen, each with its vessel's stock icon in child "Icon".
        public void Build(List<Vessel> vessels)
        {
            Instance = this;
            list = new GameObject("TrackingList", typeof(RectTransform));
            list.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                GameObject row = new GameObject(v.vesselName, typeof(RectTransform));
                row.transform.SetParent(list.transform, false);
                ((RectTransform)row.transform).sizeDelta = new Vector2(280f, 36f);
                row.transform.position = new Vector3(160f, Screen.height - 120f - 40f * i, 0f);
                TrackingStationWidget w = row.AddComponent<TrackingStationWidget>();
                w.vessel = v;
                Image icon = VesselIconSprite.MakeIcon(row.transform, "Icon", v.vesselType);
                icon.transform.localPosition = new Vector3(-120f, 0f, 0f);
                vesselWidgets.Add(w);
            }
        }

        // Selects a vessel (null for none); the map camera follows it.
        public void Select(Vessel v)
        {
            selectedVessel = v;
            if (PlanetariumCamera.fetch != null) PlanetariumCamera.fetch.target = v != null ? v.mapObject : null;
        }

        private void OnDestroy()
        {
            if (list != null) Destroy(list);
            if (Instance == this) Instance = null;
        }
    }

    // One row of the tracking station's list.
    public class TrackingStationWidget : MonoBehaviour
    {
        public Vessel vessel;
    }
}
