using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealShipIcons
{
    /// <summary>
    /// Renders a whole-vessel snapshot, with its own camera and lights so it
    /// cannot disturb the in-flight camera or anything else the game renders.
    /// </summary>
    ///
    /// <remarks>
    /// Background transparency is recovered by rendering twice, over a flat black and
    /// a flat white background, then un-mixing the two renders. Where they agree the
    /// pixel is opaque; where they differ, the difference gives the coverage and the
    /// black render gives the colour back.
    /// </remarks>
    internal static class SnapshotRenderer
    {
        private struct MeshPiece
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Matrix4x4 Local;
        }

        private static readonly Dictionary<AvailablePart, List<MeshPiece>> PieceCache =
            new Dictionary<AvailablePart, List<MeshPiece>>();
        private static readonly List<Renderer> Renderers = new List<Renderer>();
        private static readonly List<Renderer> PartBuffer = new List<Renderer>();
        private static readonly List<Vector3> Corners = new List<Vector3>(4096);
        private static readonly List<Renderer> animRenderers = new List<Renderer>();
        private static readonly List<GameObject> Touched = new List<GameObject>();
        private static readonly List<int> TouchedLayers = new List<int>();
        private const int ProbeSize = 64;

        // The last measured frame, reused when the caller asks for the same view again.
        private static Guid frameId;
        private static bool frameValid;
        private static float frameCx, frameCy, frameOrtho;
        private static int frameW, frameH;

        // Single-render mode for the animation path, enabled once a direct render of
        // the vessel has been shown to agree with the black/white pair.
        private static bool lastDirectOk;
        private static bool animReady;
        private static Guid animId;
        private static Part animRoot;
        private static int animPartCount;
        private static Vector3 animCenterLocal;
        private static Quaternion animRotLocal;
        private static float animHalfZ;
        private static float animCx, animCy, animOrtho, animExtent;
        private static int animW, animH;
        private static bool animDirectOk;
        private static Color32[] animPixels;

        /// <summary>
        /// Renders the current projection of <paramref name="v"/>. Returns <c>null</c>
        /// when there is nothing to draw, so the caller can fall back to the static icon.
        /// </summary>
        public static SnapshotResult Render(Vessel v, bool reuseFrame = false)
        {
            if (v == null || v.rootPart == null || v.parts == null)
                return null;
            if (!EnsureRig()) return null;

            try
            {
                CollectRenderers(v);
                if (Renderers.Count == 0) return null;

                Transform rt = v.ReferenceTransform != null ? v.ReferenceTransform : v.rootPart.transform;
                Vector3 nose     = rt.up;
                Vector3 axisA    = rt.right;
                Vector3 axisB    = rt.forward;

                // Landing gear, when present, can decide which way the vessel faces.
                Vector3 gearHint;
                bool hasGear = GearHint(v, out gearHint);

                SnapshotResult result = RenderCore(nose, axisA, axisB, v.id, reuseFrame, hasGear,
                    gearHint,
                    v.vesselType == VesselType.EVA || v.vesselType == VesselType.Flag);
                if (result != null)
                {
                    // Where the nose points in the vessel's own frame, captured at the
                    // moment of render.
                    Quaternion toLocal = Quaternion.Inverse(v.transform.rotation);
                    // The nose is stored in the vessel's own frame so it stays meaningful after
                    // the vessel turns.
                    result.NoseLocal = toLocal * result.NoseDir;
                    result.HasNose   = true;
                    // Only full measurements of the active vessel are remembered. Reused frames
                    // carry no new measurement.
                    if (!reuseFrame && v == FlightGlobals.ActiveVessel)
                        RememberForAnimation(v, result);
                }
                return result;
            }
            finally { Renderers.Clear(); }
        }

        /// <summary>
        /// Renders an unloaded vessel from its saved part snapshots, building temporary
        /// copies of each part's prefab meshes.
        /// </summary>
        public static SnapshotResult RenderProto(ProtoVessel pv)
        {
            if (pv == null || pv.protoPartSnapshots == null || pv.protoPartSnapshots.Count == 0)
                return null;
            if (!EnsureRig()) return null;

            // Everything built for the saved vessel hangs under this holder. Destroying it in the
            // finally removes the temporary objects, while the shared prefab meshes and materials
            // are left untouched.
            GameObject holder = new GameObject("RSI_ProtoRoot");
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.layer = Settings.CaptureLayer;
            try
            {
                Renderers.Clear();
                List<ProtoPartSnapshot> snaps = pv.protoPartSnapshots;

                // The reference part is the one whose flight id matches the saved
                // reference transform; failing that, the root part.
                ProtoPartSnapshot reference = null;
                // A missing member reads as 0, which means no reference part was saved.
                uint refId = ReflectionUtil.GetMember<uint>(pv, "refTransform", 0u);
                if (refId != 0u)
                {
                    for (int i = 0; i < snaps.Count; i++)
                    {
                        if (snaps[i] != null && ReflectionUtil.GetMember<uint>(snaps[i], "flightID", 0u) == refId)
                        {
                            reference = snaps[i];
                            break;
                        }
                    }
                }
                if (reference == null)
                {
                    int rootIndex = ReflectionUtil.GetMember<int>(pv, "rootIndex", 0);
                    // A rootIndex outside the list falls back to the first snapshot.
                    reference = rootIndex >= 0 && rootIndex < snaps.Count ? snaps[rootIndex] : snaps[0];
                }

                for (int i = 0; i < snaps.Count; i++) BuildPart(snaps[i], holder.transform);
                if (Renderers.Count == 0) return null;

                Quaternion rot = reference != null ? reference.rotation : Quaternion.identity;
                Vector3 gearHint;
                bool hasGear = GearHint(pv, out gearHint);

                SnapshotResult result = RenderCore(rot * Vector3.up, rot * Vector3.right, rot * Vector3.forward,
                    pv.vesselID, false, hasGear, gearHint,
                    pv.vesselType == VesselType.EVA || pv.vesselType == VesselType.Flag);
                if (result != null)
                {
                    // Positions and rotations here come straight from the snapshots, so the nose
                    // direction is stored as computed.
                    result.NoseLocal = result.NoseDir;
                    result.HasNose   = true;
                }
                return result;
            }
            finally
            {
                Renderers.Clear();
                UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        /// <summary>
        /// Remembers enough about a just-rendered active vessel to redraw the same view
        /// later without collecting renderers, walking bounds or recomputing the
        /// projection. The frame is stored relative to the root part.
        /// </summary>
        private static void RememberForAnimation(Vessel v, SnapshotResult res)
        {
            // This is cleared first, so an early return leaves the animation path disabled rather
            // than pointing at an older vessel.
            animReady = false;
            if (!Settings.Animated || v.rootPart == null) return;

            Transform root = v.rootPart.transform;
            animRoot = v.rootPart;
            animId = v.id;
            animPartCount = v.parts.Count;
            // Centre and rotation are stored relative to the root part, so the redraw follows the
            // vessel as it moves and turns without remeasuring.
            animCenterLocal = root.InverseTransformPoint(res.CenterWorld);
            animRotLocal    = Quaternion.Inverse(root.rotation) * res.Rot;
            animHalfZ   = res.HalfZ;
            animCx = frameCx;
            animCy = frameCy;
            animOrtho = frameOrtho;
            animW = res.Width;
            animH = res.Height;
            animExtent = res.Extent;
            animDirectOk = lastDirectOk;

            animRenderers.Clear();
            // This keeps its own copy because Render clears Renderers in its finally block, after
            // this call.
            animRenderers.AddRange(Renderers);
            animReady = animRenderers.Count > 0;
        }

        /// <summary>
        /// Redraws the remembered view of the active vessel with no renderer walk, no
        /// bounds work and no edge search. Returns null when anything has changed that
        /// this path is not valid for, so the caller falls back to a full render.
        /// </summary>
        public static SnapshotResult RenderAnimated(Vessel v)
        {
            // The remembered frame is valid only for the same vessel with the same root part and
            // part count. Any other case returns null, and the caller does a full render.
            if (!animReady || v == null || v.id != animId ||
                v.rootPart == null || v.rootPart != animRoot)
                return null;
            if (v.parts == null || v.parts.Count != animPartCount) return null;
            if (!EnsureRig()) return null;

            // A renderer that has been destroyed means the vessel changed; reset
            // so the caller falls through to the full render.
            for (int i = 0; i < animRenderers.Count; i++)
                if (animRenderers[i] == null) { animReady = false; return null; }

            Transform root = animRoot.transform;
            Quaternion rot = root.rotation * animRotLocal;
            Vector3 center = root.TransformPoint(animCenterLocal);

            int capture = Settings.CaptureLayer;
            int mask = 1 << capture;

            Touched.Clear();
            TouchedLayers.Clear();
            for (int i = 0; i < animRenderers.Count; i++)
            {
                GameObject go = animRenderers[i].gameObject;
                if (go.layer == capture)
                    continue;
                Touched.Add(go);
                TouchedLayers.Add(go.layer);
                go.layer = capture;
            }

            bool prevFog = RenderSettings.fog;
            Color prevAmb = RenderSettings.ambientLight;
            bool baked = RenderSettings.ambientMode == AmbientMode.Flat;

            SnapshotResult result = null;

            try
            {
                RenderSettings.fog = false;
                // This ambient colour and the light angles below must match RenderCore, or
                // animated frames would be lit differently from the full render they continue.
                if (baked) RenderSettings.ambientLight = new Color(0.36f, 0.38f, 0.44f);

                cam.cullingMask   = mask;
                keyLight.cullingMask  = mask;
                fillLight.cullingMask = mask;
                keyLight.enabled  = true;
                fillLight.enabled = true;
                keyLight.transform.rotation  = rot * Quaternion.Euler(40f, 30f, 0f);
                fillLight.transform.rotation = rot * Quaternion.Euler(-25f, -140f, 0f);

                PlaceCamera(center + rot * new Vector3(animCx, animCy, 0f), rot, animOrtho, animHalfZ);

                int n = animW * animH;
                if (animPixels == null || animPixels.Length != n)
                    animPixels = new Color32[n];

                if (animDirectOk)
                {
                    RenderDirect(animW, animH, animPixels);
                }
                else
                {
                    // Same resolution the frame was measured at.
                    Color32[] copy = RenderPair(animW, animH, 4);
                    Array.Copy(copy, animPixels, n);
                }

                result = new SnapshotResult();
                // The pixels returned here are the reused animation buffer, and the next animated
                // render overwrites them. A caller that keeps a frame must copy it.
                result.Pixels = animPixels;
                result.Width  = animW;
                result.Height = animH;
                result.Extent = animExtent;
                result.HasNose = false;
            }
            finally
            {
                keyLight.enabled  = false;
                fillLight.enabled = false;
                cam.targetTexture = null;
                RenderSettings.fog = prevFog;
                if (baked) RenderSettings.ambientLight = prevAmb;
                for (int i = 0; i < Touched.Count; i++)
                    if (Touched[i] != null) Touched[i].layer = TouchedLayers[i];
                Touched.Clear();
                TouchedLayers.Clear();
            }

            return result;
        }

        /// <summary>
        /// Renders the current camera placement once over a transparent black
        /// background and copies the result into <paramref name="dst"/>.
        /// </summary>
        private static void RenderDirect(int w, int h, Color32[] dst)
        {
            RenderTexture rtex = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default, 4);
            try
            {
                cam.targetTexture = rtex;
                cam.aspect = (float)w / h;
                // Clearing with zero alpha leaves uncovered pixels at a = 0, which the loop below
                // relies on.
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.Render();

                Texture2D tex = ReadTexture(w, h);
                // The previous active render texture is restored, so other rendering that reads
                // RenderTexture.active is left as it was.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rtex;
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                RenderTexture.active = prev;
                // NativeArray.CopyTo needs dst to hold exactly w * h pixels.
                tex.GetRawTextureData<Color32>().CopyTo(dst);
            }
            finally
            {
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rtex);
            }

            // Partly covered pixels are un-premultiplied against the black clear;
            // fully opaque ones feed the average used for the empty pixels.
            long sumR = 0, sumG = 0, sumB = 0, solid = 0;
            for (int i = 0; i < dst.Length; i++)
            {
                Color32 c = dst[i];
                if (c.a == 0) continue;
                if (c.a < 255)
                {
                    int a = c.a;
                    // A partly covered pixel over the transparent black clear holds colour scaled
                    // by coverage, and dividing by alpha restores it. For example, a = 128 and r =
                    // 64 give 64 * 255 / 128 = 127. Results are capped at 255.
                    c.r = (byte)Mathf.Min(255, c.r * 255 / a);
                    c.g = (byte)Mathf.Min(255, c.g * 255 / a);
                    c.b = (byte)Mathf.Min(255, c.b * 255 / a);
                    dst[i] = c;
                }
                else
                {
                    sumR += c.r;
                    sumG += c.g;
                    sumB += c.b;
                    solid++;
                }
            }

            // Fully transparent pixels take the average colour of the opaque ones.
            if (solid > 0)
            {
                // Same fill rule as the matte, but here only fully opaque pixels count. If none
                // are fully opaque, transparent pixels keep the black clear colour.
                Color32 fill = new Color32((byte)(sumR / solid), (byte)(sumG / solid), (byte)(sumB / solid), 0);
                for (int i = 0; i < dst.Length; i++)
                    if (dst[i].a == 0) dst[i] = fill;
            }
        }

        /// <summary>
        /// Checks a single direct render against the matte render of the same frame.
        /// Passes when at least one pixel is covered in the matte and the pixels whose
        /// alpha differs noticeably number no more than one percent of the covered
        /// pixels plus four.
        /// </summary>
        private static bool ValidateDirect(int w, int h, Color32[] matte)
        {
            try
            {
                Color32[] direct = new Color32[w * h];
                RenderDirect(w, h, direct);
                int covered = 0, strayMismatch = 0;
                for (int i = 0; i < matte.Length; i++)
                {
                    int a = matte[i].a;
                    if (a > 128) covered++;
                    // Alpha values are 0..255, so the test ignores differences of up to about a
                    // quarter of full coverage.
                    if (Mathf.Abs(a - direct[i].a) > 60) strayMismatch++;
                }
                // The tolerance grows with the covered area. For example, 1000 covered pixels
                // allow up to 1000/100 + 4 = 14 mismatches. An empty matte always fails, so a
                // blank frame never enables single-render mode.
                bool ok = covered > 0 && strayMismatch <= covered / 100 + 4;
                Log.Dbg("Animation: single-render check " + (ok ? "passed" : "failed")
                    + " (" + strayMismatch + " of " + covered + " pixels differ).");
                return ok;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Landing gear is recognised by the name of the module's concrete type.
        private static bool IsGearModule(PartModule m)
        {
            if (m == null) return false;
            string n = m.GetType().Name;
            // Matching is by substring of the concrete type name, so any module type whose name
            // contains one of these words counts as gear.
            return n.IndexOf("Wheel", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("LandingGear", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("LandingLeg", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsGearPart(Part p)
        {
            if (p == null || p.Modules == null) return false;
            for (int m = 0; m < p.Modules.Count; m++) if (IsGearModule(p.Modules[m])) return true;
            return false;
        }

        /// <summary>
        /// World-space offset from the centroid of all parts to the centroid of the
        /// gear parts. False for a gearless vessel.
        /// </summary>
        private static bool GearHint(Vessel v, out Vector3 hint)
        {
            hint = Vector3.zero;
            Vector3 all = Vector3.zero, gear = Vector3.zero;
            int n = 0, g = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null) continue;
                all += p.transform.position; n++;
                if (IsGearPart(p)) { gear += p.transform.position; g++; }
            }
            if (g == 0 || n == 0) return false;
            // This is the gear centroid minus the overall centroid. For example, parts at x = 0, 2
            // and 4 with gear at 4 give (2, 0, 0).
            hint = gear / g - all / n;
            return true;
        }

        /// <summary>
        /// ProtoVessel counterpart of the gear hint, testing each part's prefab.
        /// </summary>
        private static bool GearHint(ProtoVessel pv, out Vector3 hint)
        {
            hint = Vector3.zero;
            Vector3 all = Vector3.zero, gear = Vector3.zero;
            int n = 0, g = 0;
            List<ProtoPartSnapshot> snaps = pv.protoPartSnapshots;
            for (int i = 0; i < snaps.Count; i++)
            {
                ProtoPartSnapshot snap = snaps[i];
                if (snap == null) continue;
                all += snap.position; n++;
                // Gear is tested on the part type's prefab modules, because a saved part has no
                // live modules.
                if (snap.partInfo != null && IsGearPart(snap.partInfo.partPrefab))
                { gear += snap.position; g++; }
            }
            if (g == 0 || n == 0) return false;
            hint = gear / g - all / n;
            return true;
        }

        private static SnapshotResult RenderCore(Vector3 nose, Vector3 axisA, Vector3 axisB,
            Guid id, bool reuseFrame, bool hasGear, Vector3 gearHint, bool upright)
        {
            Corners.Clear();
            for (int i = 0; i < Renderers.Count; i++) AppendCorners(Renderers[i]);
            if (Corners.Count == 0) return null;

            float extentNose  = Extent(nose);
            float extentAxisA = Extent(axisA);
            float extentAxisB = Extent(axisB);
            float maxExtent = Mathf.Max(extentNose, Mathf.Max(extentAxisA, extentAxisB));

            // Manual offset: per vessel when one was saved, otherwise the configured
            // direction.
            ViewOverride ov;
            bool manual = ViewOverrides.TryGet(id, out ov);
            float yawDeg   = manual ? ov.Yaw   : Settings.ViewYaw;
            float pitchDeg = manual ? ov.Pitch : Settings.ViewPitch;
            float rollDeg  = manual ? ov.Roll  : 0f;

            int layout = manual ? ov.Layout : 0;
            // EVA kerbals and flags default to layout 1 unless a saved override sets a layout.
            if (layout == 0 && upright) layout = 1;
            bool flip = manual && ov.Flip;

            // ---- base frame: rows aliased to the projected vessel axes ------
            Vector3 up           = Vector3.up;
            Vector3 forward      = Vector3.forward;
            Vector3 toward       = nose;
            bool    longAlongUp  = false;
            bool    nameLayout   = false;

            if (hasGear && layout == 0)
            {
                // The gear only decides when one axis is clearly the thinnest.
                int which = 0; float pMin = extentNose, pMid = extentAxisA, pMax = extentAxisB;
                if (extentAxisA < pMin) { which = 1; pMin = extentAxisA; pMid = extentNose;  pMax = extentAxisB; }
                if (extentAxisB < pMin) { which = 2; pMin = extentAxisB; pMid = extentNose;  pMax = extentAxisA; }
                // The smaller of the other two extents is used because pMid and pMax are not
                // sorted. For example, extents 1, 4 and 5 give 1 < 0.75 * 4, so the gear decides
                // the orientation.
                if (pMin < 0.75f * Mathf.Min(pMid, pMax))
                {
                    Vector3 dir = which == 0 ? nose : (which == 1 ? axisA : axisB);
                    dir = dir.normalized;
                    float along = Vector3.Dot(gearHint, dir);
                    // The screen's up is set away from the gear, putting the gear at the bottom.
                    // When the gear centroid lies within 3% of the thin extent (floored at 0.1) of
                    // the centre, its side is unclear, and a fixed sign is used instead.
                    Vector3 outward = (Mathf.Abs(along) > 0.03f * Mathf.Max(0.1f, pMin))
                        ? (along > 0f ? -dir : dir) : (which == 2 ? -dir : dir);
                    // The vessel axis that should head the icon: the nose, or the
                    // longer of the two side axes when the thin axis is the nose.
                    Vector3 nearEnd = which != 0 ? nose
                        : (extentAxisA >= extentAxisB ? axisA : axisB);
                    toward = Vector3.ProjectOnPlane(nearEnd, outward);
                    // A heading parallel to outward leaves no direction on screen. The gear layout
                    // is then dropped and the layout below is used.
                    if (toward.sqrMagnitude > 1e-6f)
                    {
                        up = outward;
                        toward = toward.normalized;
                        forward = Vector3.Cross(toward, up);
                        longAlongUp = true;
                        nameLayout  = true;
                    }
                }
            }

            if (!nameLayout)
            {
                // The thinner side axis, with axisB under 85% of axisA, decides which side axis is
                // taken as vertical.
                bool vertical  = extentAxisB < extentAxisA * 0.85f;
                bool aRounder  = !vertical;
                float roundExt = aRounder ? extentAxisB : extentAxisA;

                NoseMode nm;
                switch (layout)
                {
                    case 1: nm = NoseMode.Up; break;
                    case 2: nm = NoseMode.Right; break;
                    default: nm = Settings.Nose; break;
                }
                switch (nm)
                {
                    case NoseMode.Up:    longAlongUp = false; break;
                    case NoseMode.Right: longAlongUp = true;  break;
                    // In auto mode, longAlongUp is chosen when the nose extent is under 80% of the
                    // chosen side extent.
                    default:             longAlongUp = extentNose < roundExt * 0.8f; break;
                }

                if (longAlongUp)
                {
                    up = vertical ? -axisB : axisA;
                    forward = Vector3.Cross(nose, up);
                }
                else
                {
                    up = nose;
                    forward = aRounder ? -axisA : -axisB;
                }
                toward = nose;
            }

            // A degenerate basis, such as a cross product of parallel axes, cannot build a
            // rotation, so the vessel gets no snapshot.
            if (forward.sqrMagnitude < 1e-6f || up.sqrMagnitude < 1e-6f) return null;

            // Nose-direction readout in screen degrees, including the manual roll.
            float noseAngle = longAlongUp ? 0f : 90f;
            noseAngle += rollDeg;

            // ---- Flip: negate the up/forward pair rather than the image -----
            // Negating both basis rows keeps the frame right-handed.
            if (flip)
            {
                // Flipping the image pixels would mirror the vessel. Turning the view this way
                // keeps it a true view.
                up = -up; forward = -forward;
                if (!longAlongUp) noseAngle = -90f + rollDeg;
            }

            Quaternion faceAway = Quaternion.LookRotation(forward, up);

            float turn = (longAlongUp ? -1f : 1f) * yawDeg;
            // Yaw multiplies on the left, so it turns about the world-space up vector. Pitch and
            // roll multiply on the right, so they act in the camera's own frame.
            Quaternion rot = Quaternion.AngleAxis(turn, up.normalized) * faceAway
                           * Quaternion.Euler(pitchDeg, 0f, 0f)
                           * Quaternion.Euler(0f, 0f, -rollDeg);
            Quaternion rotInv = Quaternion.Inverse(rot);

            // ---- measure the projected bounds -------------------------------
            Vector3 localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < Corners.Count; i++)
            {
                // Corners are brought into the camera frame, so half.x and half.y are screen
                // half-extents and half.z is the depth.
                Vector3 p = rotInv * Corners[i];
                localMin = Vector3.Min(localMin, p);
                localMax = Vector3.Max(localMax, p);
            }

            Vector3 half = (localMax - localMin) * 0.5f;
            Vector3 localCenter = (localMin + localMax) * 0.5f;

            Vector3 center = rot * localCenter;
            // Orthographic half-height of the probe frame in world units. Held at a
            // floor so a degenerate part set cannot produce a zero-sized frustum.
            float orthoSize = Mathf.Max(0.05f, Mathf.Max(half.x, half.y) * 1.02f);

            int capture = Settings.CaptureLayer;
            int mask = 1 << capture;

            // Move every renderer to the capture layer for the duration of the
            // render.
            Touched.Clear();
            TouchedLayers.Clear();
            for (int i = 0; i < Renderers.Count; i++)
            {
                GameObject go = Renderers[i].gameObject;
                // Renderers already on the capture layer are skipped, so the restore lists hold
                // only changed objects. Touched and TouchedLayers stay index-aligned.
                if (go.layer == capture)
                    continue;
                Touched.Add(go);
                TouchedLayers.Add(go.layer);
                go.layer = capture;
            }

            bool prevFog = RenderSettings.fog;
            Color prevAmb = RenderSettings.ambientLight;
            bool baked = RenderSettings.ambientMode == AmbientMode.Flat;

            SnapshotResult result = null;

            try
            {
                // No fog, and a fixed ambient level where the ambient mode is flat.
                RenderSettings.fog = false;
                if (baked) RenderSettings.ambientLight = new Color(0.36f, 0.38f, 0.44f);

                cam.cullingMask = mask;
                keyLight.cullingMask = mask;
                fillLight.cullingMask = mask;
                keyLight.enabled = true;
                fillLight.enabled = true;
                keyLight.transform.rotation = rot * Quaternion.Euler(40f, 30f, 0f);
                fillLight.transform.rotation = rot * Quaternion.Euler(-25f, -140f, 0f);

                // ---- size: a small probe render, then the final frame -----------
                float halfDepth = half.z;
                // The frame is reused only when requested and measured for this same id. Otherwise
                // the probe runs and overwrites the stored frame.
                bool reuse = reuseFrame && frameValid && frameId == id;
                float cx, cy; float orth; int w, h;
                if (reuse)
                {
                    cx = frameCx; cy = frameCy; orth = frameOrtho;
                    w = frameW; h = frameH;
                }
                else
                {
                    // Find the covered pixels of a low-resolution probe.
                    PlaceCamera(center, rot, orthoSize, halfDepth);
                    // The probe runs without antialiasing because it only finds the covered area;
                    // the final pair uses 4x.
                    Color32[] mono = RenderPair(ProbeSize, ProbeSize, 1);
                    int minX = ProbeSize, maxX = -1, minY = ProbeSize, maxY = -1;
                    for (int y = 0; y < ProbeSize; y++)
                    {
                        int row = y * ProbeSize;
                        for (int x = 0; x < ProbeSize; x++)
                        {
                            // Pixels at alpha 24 or below are treated as background, so faint
                            // antialiasing does not widen the frame.
                            if (mono[row + x].a <= 24) continue;
                            if (x < minX) minX = x; if (x > maxX) maxX = x;
                            if (y < minY) minY = y; if (y > maxY) maxY = y;
                        }
                    }

                    // Recentre and resize on the probe's covered area, with a margin
                    // of two probe pixels.
                    cx = 0f; cy = 0f;
                    float minU = half.x, minV = half.y;
                    // When the probe shows nothing, maxX stays −1. The frame then falls back to
                    // the measured half extents with no recentring.
                    if (maxX >= 0)
                    {
                        float stride = 2f * orthoSize / ProbeSize;
                        float hysteresis = 2f * stride;
                        // This is the centre offset of the covered probe pixels from the probe
                        // centre, in world units. For example, with orthoSize 5 the stride is
                        // 10/64 = 0.15625. Covered columns 10..41 give (52/2 − 32) * 0.15625 =
                        // −0.9375.
                        cx = ((minX + maxX + 1) * 0.5f - ProbeSize * 0.5f) * stride;
                        cy = ((minY + maxY + 1) * 0.5f - ProbeSize * 0.5f) * stride;
                        // This is the half-width of the covered columns plus two probe pixels of
                        // margin. For the columns 10..41 above, it is 32 * 0.5 * 0.15625 + 0.3125
                        // = 2.8125.
                        minU = (maxX - minX + 1) * 0.5f * stride + hysteresis;
                        minV = (maxY - minY + 1) * 0.5f * stride + hysteresis;
                    }
                    minU = Mathf.Max(minU, 0.05f); minV = Mathf.Max(minV, 0.05f);
                    // The bitmap aspect is kept within 0.4..2.5.
                    float aspect = Mathf.Clamp(minU / minV, 0.4f, 2.5f);
                    // The orthographic size is the vertical half-extent. When the clamp cut the
                    // aspect, height grows until the width fits. For example, minU = 5 and minV =
                    // 1 give aspect 2.5 and orth = max(1, 2) = 2, and the horizontal half is 2 *
                    // 2.5 = 5.
                    orth = Mathf.Max(minV, minU / aspect) * Settings.Padding;
                    float scale = Settings.SizeScaleFor(maxExtent);
                    int longSide = Settings.LongSideFor(scale);
                    // Snap can shift the ratio slightly. cam.aspect is later taken from the
                    // snapped w/h, so the horizontal extent follows the bitmap.
                    if (aspect >= 1f) { w = longSide; h = Snap(longSide / aspect); }
                    else { h = longSide; w = Snap(longSide * aspect); }
                    frameId = id;
                    // A vessel with an empty id is never stored as reusable, so two id-less
                    // vessels cannot share a frame.
                    frameValid = id != Guid.Empty;
                    frameCx = cx;
                    frameCy = cy;
                    frameOrtho = orth;
                    frameW = w;
                    frameH = h;
                }

                // ---- final pair at the chosen centre/size, then un-mix -----
                PlaceCamera(center + rot * new Vector3(cx, cy, 0f), rot, orth, halfDepth);
                Color32[] pixels = RenderPair(w, h, 4);

                result = new SnapshotResult();
                result.Pixels = pixels;
                result.Width  = w;
                result.Height = h;
                result.Extent = maxExtent;
                result.Crop = orth * Mathf.Max(1f, (float)w / h);
                result.NoseDir = toward;
                result.NoseAngle = noseAngle;

                // ---- frame kept for redrawing the same view later ---------
                result.CenterWorld = center;
                result.Rot         = rot;
                result.HalfZ       = halfDepth;

                // Check once whether a single direct render matches the pair for
                // this vessel before the animation path relies on it.
                if (!reuseFrame && id != Guid.Empty && Settings.Animated)
                    lastDirectOk = ValidateDirect(w, h, pixels);
            }
            finally
            {
                keyLight.enabled = false;
                fillLight.enabled = false;
                cam.targetTexture = null;
                // Fog is always restored. Ambient light is restored only when it was overridden,
                // that is, in flat ambient mode.
                RenderSettings.fog = prevFog;
                if (baked) RenderSettings.ambientLight = prevAmb;
                // Objects destroyed during the render are skipped. Every other touched object gets
                // its layer back even when the render throws.
                for (int i = 0; i < Touched.Count; i++)
                    if (Touched[i] != null) Touched[i].layer = TouchedLayers[i];
                Touched.Clear();
                TouchedLayers.Clear();
            }

            return result;
        }

        /// <summary>
        /// Rounds a bitmap side to a multiple of 16, no smaller than 32.
        /// </summary>
        private static int Snap(float v) { return Mathf.Max(32, Mathf.RoundToInt(v / 16f) * 16); }

        private static void PlaceCamera(Vector3 center, Quaternion rot, float orthoSize, float halfDepth)
        {
            // The camera sits 2 units in front of the nearest bound, and the far plane lies 2
            // units beyond the back. For example, halfDepth 3 gives a camera distance of 5 and a
            // far plane at 10, with the vessel between 2 and 8.
            float camDist = halfDepth + 2f;
            cam.transform.SetPositionAndRotation(center - rot * Vector3.forward * camDist, rot);
            cam.orthographicSize = orthoSize;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = camDist + halfDepth + 2f;
        }

        /// <summary>
        /// Renders the current camera placement twice (background flat black then
        /// white) with the given <paramref name="antiAliasing"/> and returns the
        /// un-mixed result.
        /// </summary>
        private static Color32[] RenderPair(int w, int h, int antiAliasing)
        {
            RenderTexture rtex = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default, antiAliasing);
            try
            {
                cam.targetTexture = rtex;
                cam.aspect = (float)w / h;
                cam.backgroundColor = Color.black;
                cam.Render();
                Color32[] black = ReadBack(rtex, w, h);

                cam.backgroundColor = Color.white;
                cam.Render();
                Color32[] white = ReadBack(rtex, w, h);

                return Matte(black, white);
            }
            finally
            {
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rtex);
            }
        }

        // ---- rendering rig -------------------------------------------------

        private static GameObject rig;
        private static Camera cam;
        private static Light keyLight;
        private static Light fillLight;

        private static bool EnsureRig()
        {
            // The rig is rebuilt when any of its pieces has been destroyed.
            if (rig != null && cam != null && keyLight != null && fillLight != null) return true;

            rig = new GameObject("RealShipIcons_Rig");
            rig.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(rig);

            GameObject camGO = new GameObject("Camera");
            camGO.transform.SetParent(rig.transform, false);
            cam = camGO.AddComponent<Camera>();
            // The camera stays disabled and draws only through explicit Render calls, so it never
            // draws on its own.
            cam.enabled = false;
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Without HDR, render values stay within 0..1, which the byte-based matte relies on.
            cam.allowHDR = false;
            cam.allowMSAA = true;
            cam.useOcclusionCulling = false;

            keyLight = MakeLight("Key", 1.15f, new Color(1f, 0.98f, 0.93f));
            fillLight = MakeLight("Fill", 0.40f, new Color(0.75f, 0.82f, 1f));
            return true;
        }

        private static Light MakeLight(string name, float intensity, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(rig.transform, false);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            l.enabled = false;
            return l;
        }

        // ---- renderers -----------------------------------------------------

        private static void CollectRenderers(Vessel v)
        {
            Renderers.Clear();
            List<Part> parts = v.parts;
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                if (p == null) continue;
                PartBuffer.Clear();
                // Only renderers on active objects are collected.
                p.GetComponentsInChildren<Renderer>(false, PartBuffer);
                for (int r = 0; r < PartBuffer.Count; r++)
                {
                    Renderer candidate = PartBuffer[r];
                    if (IsUsable(candidate)) Renderers.Add(candidate);
                }
            }
            PartBuffer.Clear();
        }

        private static bool IsUsable(Renderer r)
        {
            if (r == null || !r.enabled) return false;
            // Only mesh and skinned mesh renderers count, because only their bounds and materials
            // are handled here.
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) return false;
            if (r.sharedMaterial == null) return false;
            return true;
        }

        /// <summary>
        /// Pieces of a part prefab's own meshes, captured once per part type, with
        /// transforms relative to the prefab's root.
        /// </summary>
        private static List<MeshPiece> PiecesFor(AvailablePart info)
        {
            List<MeshPiece> cached;
            if (PieceCache.TryGetValue(info, out cached)) return cached;

            cached = new List<MeshPiece>();
            // An entry is stored before the prefab is checked, so a part type with no prefab or no
            // usable meshes is cached as empty and not searched again.
            PieceCache[info] = cached;

            Part prefab = info.partPrefab;
            if (prefab == null) return cached;

            Transform root = prefab.transform;
            Matrix4x4 worldToLocal = root.worldToLocalMatrix;

            // Inactive renderers are included here and filtered by PrefabRendererOk.
            MeshRenderer[] meshes = prefab.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshRenderer r = meshes[i];
                if (!PrefabRendererOk(r, root)) continue;

                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;

                // Multiplying by the prefab root's inverse makes each piece relative to the root,
                // wherever the prefab itself sits.
                AddPiece(cached, mf.sharedMesh, r.sharedMaterials, worldToLocal * r.transform.localToWorldMatrix);
            }

            SkinnedMeshRenderer[] skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                SkinnedMeshRenderer r = skinned[i];
                if (!PrefabRendererOk(r, root)) continue;
                if (r.sharedMesh == null) continue;

                // A skinned mesh is drawn unskinned here, which is close enough at
                // this scale.
                AddPiece(cached, r.sharedMesh, r.sharedMaterials, worldToLocal * r.transform.localToWorldMatrix);
            }

            return cached;
        }

        private static bool PrefabRendererOk(Renderer r, Transform partRoot)
        {
            if (r == null || !r.enabled || r.sharedMaterial == null) return false;
            // Renderers whose name contains "collider" are skipped.
            if (r.name.IndexOf("collider", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            // Renderers under an inactive object are part of the prefab but not of
            // how a normal part of that type looks.
            for (Transform t = r.transform; t != null && t != partRoot; t = t.parent)
                if (!t.gameObject.activeSelf) return false;

            return true;
        }

        private static void AddPiece(List<MeshPiece> list, Mesh mesh, Material[] mats, Matrix4x4 local)
        {
            if (mats == null || mats.Length == 0) return;
            MeshPiece p;
            p.Mesh = mesh;
            p.Materials = mats;
            p.Local = local;
            list.Add(p);
        }

        /// <summary>
        /// Builds temporary copies of a saved part's prefab meshes at the part's
        /// stored position, rotation and mirroring.
        /// </summary>
        private static void BuildPart(ProtoPartSnapshot snap, Transform parent)
        {
            if (snap == null || snap.partInfo == null) return;
            List<MeshPiece> pieces = PiecesFor(snap.partInfo);
            if (pieces.Count == 0) return;

            // Mirror scale, read by member name; a zero component means unset.
            Vector3 mir = ReflectionUtil.GetMember<Vector3>(snap, "mirror", Vector3.one);
            // A zero component would collapse the part, so it falls back to no mirroring. A
            // missing member also reads as Vector3.one.
            if (Mathf.Approximately(mir.x, 0f) || Mathf.Approximately(mir.y, 0f) || Mathf.Approximately(mir.z, 0f))
                mir = Vector3.one;
            Matrix4x4 partWorld =
                Matrix4x4.TRS(snap.position, snap.rotation, mir);

            int layer = Settings.CaptureLayer;
            for (int i = 0; i < pieces.Count; i++)
            {
                MeshPiece p = pieces[i];

                GameObject go = new GameObject("p");
                go.layer = layer;
                go.transform.SetParent(parent, false);

                ApplyMatrix(go.transform, partWorld * p.Local);

                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = p.Mesh;

                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = p.Materials;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                Renderers.Add(mr);
            }
        }

        /// <summary>
        /// Applies an arbitrary (possibly mirrored) matrix to a transform. Position
        /// and rotation are taken from the matrix; scale carries the magnitude of
        /// each axis with mirroring expressed as a negative value, since localScale
        /// cannot hold a reflection by itself.
        /// </summary>
        private static void ApplyMatrix(Transform t, Matrix4x4 m)
        {
            Vector3 c0 = m.GetColumn(0);
            Vector3 c1 = m.GetColumn(1);
            Vector3 c2 = m.GetColumn(2);

            Vector3 scale = new Vector3(c0.magnitude, c1.magnitude, c2.magnitude);

            // A degenerate axis collapses the piece; hide it instead.
            if (scale.x < 1e-6f || scale.y < 1e-6f || scale.z < 1e-6f)
            {
                t.localScale = Vector3.zero;
                return;
            }

            // Mirroring shows up as a reflection in the rotation part of the matrix.
            float det = Vector3.Dot(Vector3.Cross(c0, c1), c2);
            if (det < 0f) scale.x = -scale.x;

            t.localPosition = m.GetColumn(3);
            // The rotation is built from the z and y columns only, so the sign of x carries the
            // reflection.
            t.localRotation = Quaternion.LookRotation(c2 / scale.z, c1 / scale.y);
            t.localScale = scale;
        }

        // ---- geometry ------------------------------------------------------

        /// <summary>
        /// Appends the eight corners of a renderer's bounds in world space.
        /// </summary>
        private static void AppendCorners(Renderer r)
        {
            Bounds b;
            // Prefer the mesh's local bounds, transformed corner by corner: a tilted
            // piece's world-aligned bounds would be larger in every axis.
            bool local = false;
            MeshRenderer mr = r as MeshRenderer;
            if (mr != null)
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    b = mf.sharedMesh.bounds;
                    local = true;
                }
                else b = r.bounds;
            }
            else b = r.bounds;

            Vector3 c = b.center, e = b.extents;
            Matrix4x4 l2w = r.transform.localToWorldMatrix;
            for (int x = 0; x < 8; x++)
            {
                Vector3 p = new Vector3(
                    c.x + ((x & 1) == 0 ? -e.x : e.x),
                    c.y + ((x & 2) == 0 ? -e.y : e.y),
                    c.z + ((x & 4) == 0 ? -e.z : e.z));
                // Local mesh bounds are moved to world space here. Renderer.bounds is already in
                // world space and is added as it is.
                Corners.Add(local ? l2w.MultiplyPoint3x4(p) : p);
            }
        }

        private static float Extent(Vector3 axis)
        {
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < Corners.Count; i++)
            {
                float d = Vector3.Dot(Corners[i], axis);
                if (d < min) min = d;
                if (d > max) max = d;
            }
            // This is the span of the corners along the axis, in world units when the axis has
            // unit length.
            return max - min;
        }

        // ---- readback + matte ----------------------------------------------

        // One readback texture per size, dropped all together once sixteen sizes
        // have accumulated.
        private static readonly Dictionary<int, Texture2D> ReadTextures = new Dictionary<int, Texture2D>();

        private static Texture2D ReadTexture(int w, int h)
        {
            // Width sits in the high 16 bits and height in the low 16, so sides must stay under
            // 65536. For example, 256 × 128 gives 0x01000080.
            int key = (w << 16) | h;
            Texture2D tex;
            if (ReadTextures.TryGetValue(key, out tex) && tex != null) return tex;
            // At 16 sizes every readback texture is dropped. Object.Destroy is deferred to the end
            // of the frame, so none in use now disappears mid-call.
            if (ReadTextures.Count >= 16)
            {
                foreach (KeyValuePair<int, Texture2D> kv in ReadTextures)
                    if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
                ReadTextures.Clear();
            }
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = "RSI_Readback";
            ReadTextures[key] = tex;
            return tex;
        }

        private static Color32[] ReadBack(RenderTexture rtex, int w, int h)
        {
            Texture2D tex = ReadTexture(w, h);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rtex;
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            RenderTexture.active = prev;
            return tex.GetPixels32();
        }

        /// <summary>
        /// Un-mixes a render over black and the same render over white into colour
        /// and alpha. Fully transparent pixels take the average colour of the mostly
        /// opaque ones.
        /// </summary>
        private static Color32[] Matte(Color32[] black, Color32[] white)
        {
            int n = black.Length;
            Color32[] outPixels = new Color32[n];
            long sumR = 0, sumG = 0, sumB = 0, count = 0;
            for (int i = 0; i < n; i++)
            {
                float dr = (white[i].r - black[i].r) / 255f;
                float dg = (white[i].g - black[i].g) / 255f;
                float db = (white[i].b - black[i].b) / 255f;
                // Alpha comes from how far the white render rose above the black one, averaged
                // over the three channels. For example, a channel at 60 over black and 120 over
                // white gives a difference of 60/255 ≈ 0.235, so alpha ≈ 0.765 (byte 195). The
                // colour is then 60 / 0.765 ≈ 78.
                float alpha = Mathf.Clamp01(1f - (dr + dg + db) / 3f);
                // Pixels under 1% coverage count as empty, which keeps the 1/alpha below from
                // blowing faint noise up to full brightness.
                if (alpha < 0.01f)
                {
                    outPixels[i] = new Color32(0, 0, 0, 0);
                    continue;
                }

                float inv = 1f / alpha;
                byte r = (byte)Mathf.Clamp(Mathf.RoundToInt(black[i].r * inv), 0, 255);
                byte g = (byte)Mathf.Clamp(Mathf.RoundToInt(black[i].g * inv), 0, 255);
                byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(black[i].b * inv), 0, 255);
                outPixels[i] = new Color32(r, g, b, (byte)Mathf.RoundToInt(alpha * 255f));
                // Only pixels more than half covered feed the average, so thin antialiased edges
                // do not pull the fill colour toward their un-mixed noise.
                if (alpha > 0.5f)
                {
                    sumR += r;
                    sumG += g;
                    sumB += b;
                    count++;
                }
            }

            if (count > 0)
            {
                // Empty pixels keep alpha 0 but take the average opaque colour instead of black,
                // so any filtering that mixes edge and empty pixels does not darken the outline.
                // If no pixel is over half covered, they stay black.
                Color32 fill = new Color32((byte)(sumR / count), (byte)(sumG / count), (byte)(sumB / count), 0);
                for (int i = 0; i < n; i++)
                    if (outPixels[i].a == 0) outPixels[i] = fill;
            }
            return outPixels;
        }
    }
}
