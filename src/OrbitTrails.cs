/*
 * Replaces the stock orbit lines of unfocused vessels with fading trails drawn straight onto the
 * screen, in the flight map view and in the tracking station. LateUpdate switches each such
 * vessel's orbit renderer off and records its previous draw mode. It hands that mode back once the
 * vessel is active, targeted, followed or selected, or when Restore runs. On each repaint, OnGUI
 * projects each shown orbiting vessel's recent path to screen pixels and draws a trail, plus a
 * full orbit that fades in near the cursor. Periodic orbits take their points from a cached
 * per-vessel ring of one period; open orbits are sampled afresh each repaint.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealShipIcons
{
    // Flight: trails while the map view is open. The active vessel keeps its
    // stock orbit line.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    [DefaultExecutionOrder(32000)]
    public class OrbitTrailsFlight : OrbitTrails
    {
        protected override bool SceneActive { get { return MapView.MapIsEnabled; } }
        /// <summary>
        /// True here makes both passes leave the active vessel alone, so its stock line stays on
        /// and no trail is drawn for it.
        /// </summary>
        protected override bool SkipActive { get { return true; } }
    }

    // Tracking station: trails for every vessel but the selected one.
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    [DefaultExecutionOrder(32000)]
    public class OrbitTrailsTrackingStation : OrbitTrails
    {
        protected override bool SceneActive { get { return true; } }
        /// <summary>
        /// False keeps the active vessel in the trail pass and lets RefreshFrame read the tracking
        /// station's selected vessel.
        /// </summary>
        protected override bool SkipActive { get { return false; } }
    }

    // Hides the stock orbit lines of vessels that are neither targeted,
    // followed by the map camera nor selected, and draws fading trails for
    // them instead, with the full orbit fading in under the cursor. The
    // saved draw modes are put back when the trails are switched off.
    public abstract class OrbitTrails : MonoBehaviour
    {
        /// <summary>
        /// Gates both LateUpdate and OnGUI through Active; when it is false, LateUpdate restores
        /// the saved draw modes.
        /// </summary>
        protected abstract bool SceneActive { get; }
        protected abstract bool SkipActive { get; }

        /// <summary>
        /// Sample counts for DrawOrbit, used only for orbits that fail the periodic test in
        /// DrawOrbitFast.
        /// </summary>
        const int FullSamples = 220;
        const int TrailSamples = 72;

        void Start()
        {
            Settings.EnsureLoaded();
        }

        void OnDestroy()
        {
            // Hands the stock orbit lines back before this behaviour goes away, so none stay
            // switched off after the scene ends.
            Restore();
            if (mat != null) Destroy(mat);
        }

        bool Active()
        {
            return Settings.Enabled && SceneActive && Settings.OrbitTrails;
        }

        /// <summary>
        /// Per-vessel fade of the full orbit, from 0 to 1, eased in OnGUI toward 1 while the cursor
        /// is near and toward 0 otherwise.
        /// </summary>
        readonly Dictionary<Guid, float> full = new Dictionary<Guid, float>();
        /// <summary>
        /// Draw mode each hidden vessel had before it was switched OFF. An entry exists only while
        /// this code holds that vessel's line off.
        /// </summary>
        readonly Dictionary<Guid, OrbitRendererBase.DrawMode> saved = new Dictionary<Guid, OrbitRendererBase.DrawMode>();
        void LateUpdate()
        {
            try
            {
                if (!Active() || !Settings.OrbitTrails) { Restore(); return; }
                var list = FlightGlobals.Vessels;
                if (list == null) return;
                for (int i = 0; i < list.Count; i++)
                {
                    var v = list[i];
                    if (v == null || v.orbitRenderer == null || v.orbit == null) continue;
                    if (!Settings.LabelsApplyTo(v.vesselType)) continue;
                    // Focused vessels get their saved mode back at once, and their entry is
                    // dropped so Restore won't apply it again later.
                    if ((SkipActive && v == FlightGlobals.ActiveVessel) || IsSelected(v, v.orbitRenderer))
                    {
                        OrbitRendererBase.DrawMode m;
                        if (saved.TryGetValue(v.id, out m)) { v.orbitRenderer.drawMode = m; saved.Remove(v.id); }
                        continue;
                    }
                    // Only a line that is not already OFF is recorded. So a vessel whose line was
                    // off to begin with gets no entry and is left as it was.
                    if (v.orbitRenderer.drawMode != OrbitRendererBase.DrawMode.OFF)
                    {
                        saved[v.id] = v.orbitRenderer.drawMode;
                        v.orbitRenderer.drawMode = OrbitRendererBase.DrawMode.OFF;
                    }
                }
            }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// Returns false when IconSwapper keeps a non-empty shown set that lacks this vessel.
        /// Otherwise it reuses a cached answer younger than 0.3 s, so the reflection in ShownSlow
        /// runs at most about three times a second per vessel.
        /// </summary>
        static bool IsShown(Vessel v)
        {
            if (IconSwapper.ShownIds.Count > 0 && !IconSwapper.ShownIds.Contains(v.id)) return false;
            ShownEntry hit;
            if (shownCache.TryGetValue(v.id, out hit) && Time.unscaledTime - hit.At < 0.3f) return hit.Val;
            bool val = ShownSlow(v);
            shownCache[v.id] = new ShownEntry { Val = val, At = Time.unscaledTime };
            return val;
        }

        /// <summary>
        /// Looked up once for the whole process, since filterTried is static and set before the
        /// lookup. A failed lookup is not retried.
        /// </summary>
        static MethodInfo filterMethod;
        static bool filterTried;

        /// <summary>
        /// A vessel is hidden if the game's map filter rejects it or its map node's GameObject is
        /// inactive. Any exception leaves it counted as shown.
        /// </summary>
        static bool ShownSlow(Vessel v)
        {
            try
            {
                if (!filterTried)
                {
                    filterTried = true;
                    Type mvf = ReflectionUtil.FindType("MapViewFiltering");
                    if (mvf != null)
                        filterMethod = mvf.GetMethod("CheckAgainstFilter",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                            null, new[] { typeof(Vessel) }, null);
                    Log.Info("Orbit trails: vessel filter lookup " + (filterMethod != null ? "found" : "NOT found") + ".");
                }
                // The reflected method is called statically with the vessel as its only argument;
                // its bool result decides visibility.
                if (filterMethod != null && !(bool)filterMethod.Invoke(null, new object[] { v })) return false;
                if (v.mapObject != null)
                {
                    GameObject go = ReflectionUtil.GetGameObject(v.mapObject.uiNode);
                    if (go != null && !go.activeInHierarchy) return false;
                }
            }
            catch (Exception) { }
            return true;
        }

        // Read the two vessel pickers and the tracking station selection once
        // per frame rather than chasing them per vessel per pass.
        int cFrame = -1;
        /// <summary>
        /// Per-frame snapshot of the targeted vessel, the map camera's vessel and the
        /// tracking-station selection; cFrame holds the frame it was taken in.
        /// </summary>
        Vessel cTarget, cCam, cSel;
        void RefreshFrame()
        {
            if (cFrame == Time.frameCount) return;
            cFrame = Time.frameCount;
            cTarget = null; cCam = null; cSel = null;
            if (FlightGlobals.fetch != null && FlightGlobals.fetch.VesselTarget != null)
                cTarget = FlightGlobals.fetch.VesselTarget.GetVessel();
            if (PlanetariumCamera.fetch != null && PlanetariumCamera.fetch.target != null)
                cCam = PlanetariumCamera.fetch.target.vessel;
            // The selection is read only in the tracking station. GetMember is tried with two
            // spellings of the name, each checking a field and then a property.
            if (!SkipActive)
            {
                SpaceTracking st = SpaceTracking.Instance;
                if (st != null)
                {
                    cSel = ReflectionUtil.GetMember<Vessel>(st, "SelectedVessel", null);
                    if (cSel == null) cSel = ReflectionUtil.GetMember<Vessel>(st, "selectedVessel", null);
                }
            }
        }

        /// <summary>
        /// A vessel counts as selected if its renderer reports focus or it matches any of the three
        /// cached vessels. Selected vessels keep their stock line and get no trail.
        /// </summary>
        bool IsSelected(Vessel v, OrbitRendererBase r)
        {
            RefreshFrame();
            // isFocused is the renderer's own answer to whether it has focus.
            if (r != null && r.isFocused) return true;
            return v == cTarget || v == cCam || v == cSel;
        }

        /// <summary>
        /// Puts saved modes back only on vessels still in the list. Both tables are then cleared
        /// even if that pass threw, so the fade state restarts from zero next time.
        /// </summary>
        void Restore()
        {
            if (saved.Count == 0) return;
            try
            {
                var list = FlightGlobals.Vessels;
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                    {
                        var v = list[i];
                        if (v == null || v.orbitRenderer == null) continue;
                        OrbitRendererBase.DrawMode m;
                        if (!saved.TryGetValue(v.id, out m)) continue;
                        v.orbitRenderer.drawMode = m;
                    }
            }
            catch (Exception ex) { Warn(ex); }
            saved.Clear();
            full.Clear();
        }
        void Warn(Exception ex)
        {
            // Only the first exception per instance is logged, so a fault that repeats every frame
            // doesn't flood the log.
            if (warned) return;
            warned = true;
            Log.Warn("Orbit trails failed (not logged again): " + ex);
        }

        bool warned;

        /// <summary>
        /// Static, so the cached visibility answers are shared by every instance of every subclass.
        /// </summary>
        static readonly Dictionary<Guid, ShownEntry> shownCache
            = new Dictionary<Guid, ShownEntry>();

        struct ShownEntry { public bool Val; public float At; }

        Material mat;

        /// <summary>
        /// Builds the line material once. If the shader is not found, mat stays null and OnGUI
        /// skips drawing on every repaint.
        /// </summary>
        void EnsureMaterial()
        {
            if (mat != null) return;
            Shader sh = Shader.Find("Hidden/Internal-Colored");
            if (sh == null) return;
            mat = new Material(sh);
            mat.hideFlags = HideFlags.HideAndDontSave;
            // Standard alpha blending with no culling, no depth writes and a depth test that
            // always passes, so lines draw over the scene regardless of depth.
            mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_Cull", (int)CullMode.Off);
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_ZTest", (int)CompareFunction.Always);
        }

        void OnGUI()
        {
            // Layout and input events are skipped; geometry is drawn only once per repaint.
            if (Event.current.type != EventType.Repaint) return;
            try
            {
                if (!Active()) return;
                // PlanetariumCamera.Camera, the game's own handle on the map
                // camera, not Camera.main.
                Camera cam = PlanetariumCamera.Camera;
                if (cam == null || !cam.enabled) return;
                var list = FlightGlobals.Vessels;
                if (list == null) return;
                EnsureMaterial();
                if (mat == null) return;
                double ut = Planetarium.GetUniversalTime();
                Vector2 mouse = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                float dt = Time.unscaledDeltaTime;
                // Cursor radius in pixels grows with icon scale. Scale 1 gives 26 px, and the
                // clamp keeps it between 20 and 74 px.
                float proxR = 14f + 12f * Mathf.Clamp(Settings.MapIconScale, 0.5f, 5f);
                // The cap on ring builds counts per repaint, because GetRing is only reached from
                // here.
                ringBuilds = 0;
                // GL.LoadPixelMatrix makes vertices screen pixels with the origin bottom-left.
                // That matches WorldToScreenPoint and Input.mousePosition, so no y flip is needed.
                mat.SetPass(0); GL.PushMatrix(); GL.LoadPixelMatrix();
                for (int i = 0; i < list.Count; i++)
                {
                    Vessel v = list[i];
                    if (v == null || v.orbit == null) continue;
                    bool active = SkipActive && v == FlightGlobals.ActiveVessel;
                    OrbitRendererBase r = v.orbitRenderer;
                    if (r == null && !active) continue;
                    // Landed, flying and other situations get no trail.
                    if (v.situation != Vessel.Situations.ORBITING
                        && v.situation != Vessel.Situations.ESCAPING
                        && v.situation != Vessel.Situations.SUB_ORBITAL) continue;
                    if (!Settings.LabelsApplyTo(v.vesselType)) continue;
                    if (!active && !IsShown(v)) continue;
                    if (active || IsSelected(v, r)) continue;
                    if (!Settings.OrbitTrails) continue;
                    Orbit o = v.orbit;
                    Vector3 p = (Vector3)ScaledSpace.LocalToScaledSpace(o.getPositionAtUT(ut));
                    Vector3 sc = cam.WorldToScreenPoint(p);
                    // A vessel behind the camera has z <= 0 and is skipped whole, though parts of
                    // its orbit might still be in view.
                    if (sc.z <= 0f) continue;
                    // The && binds first: the renderer's own mouse-over flag, or an icon position
                    // within proxR of the cursor.
                    bool prox = r != null && r.mouseOver ||
                        (new Vector2(sc.x, sc.y) - mouse).sqrMagnitude < proxR * proxR;
                    float f;
                    full.TryGetValue(v.id, out f);
                    // Moves by dt / 0.15 per repaint, so a full fade in or out takes 0.15 s of
                    // real time whatever the game's time warp.
                    f = Mathf.MoveTowards(f, prox ? 1f : 0f, dt / 0.15f);
                    full[v.id] = f;
                    Color orbitColor = v.orbitDriver != null ? v.orbitDriver.orbitColor : Color.white;
                    orbitColor.a = 1f;
                    // The full orbit is drawn first and thinner, under the trail, with alpha 0.8 ×
                    // f. It is skipped once its fade has fallen to about zero.
                    if (f > 0.01f) DrawOrbitFast(cam, v, o, ut, orbitColor, 0.8f * f, 2.6f, false, 0);
                    // The trail dims to 65% as the full orbit fades in. Its length is the set
                    // fraction of a period, clamped to 0.05–0.9.
                    DrawOrbitFast(cam, v, o, ut, orbitColor, 1f - 0.35f * f, 4.6f, true,
                        Mathf.Clamp(Settings.TrailLength, 0.05f, 0.9f));
                }
                GL.PopMatrix();
            }
            catch (Exception ex) { Warn(ex); try { GL.PopMatrix(); } catch { } }
        }

        // Per-vessel table of one period's points, relative to the body and
        // keyed on the orbit elements, so a periodic orbit is only sampled
        // again when the orbit itself changes.
        const int RingN = 256;
        /// <summary>
        /// Bounds the hitch when many vessels need rings at once. A vessel whose ring isn't built
        /// yet draws nothing that repaint.
        /// </summary>
        const int MaxRingBuildsPerFrame = 4;
        /// <summary>
        /// Ring points closer than this on screen are thinned out, which limits vertex count on
        /// orbits that look small.
        /// </summary>
        const float MinPointGap = 5f;   // px
        sealed class Ring
        {
            public CelestialBody Body;
            public double Sma, Ecc, Inc, Lan, Arg, Mae, Epoch, Period, TPeri;
            public Vector3d[] Rel = new Vector3d[RingN];
            public double[] TOff = new double[RingN];

            /// <summary>
            /// Any change in these elements, even a tiny one, forces a rebuild. The period is not
            /// compared, as it follows from the body and semi-major axis.
            /// </summary>
            public bool Matches(Orbit o)
            {
                return Body == o.referenceBody && Sma == o.semiMajorAxis
                    && Ecc == o.eccentricity && Inc == o.inclination
                    && Lan == o.LAN && Arg == o.argumentOfPeriapsis
                    && Mae == o.meanAnomalyAtEpoch && Epoch == o.epoch;
            }
        }
        readonly Dictionary<Guid, Ring> rings = new Dictionary<Guid, Ring>();
        int ringBuilds;

        Ring GetRing(Guid id, Orbit o)
        {
            Ring r;
            rings.TryGetValue(id, out r);
            if (r != null && r.Matches(o)) return r;
            // Cold cache: only a few rings are built per frame, so many new
            // orbits at once don't cause a hitch; the rest arrive within a
            // few frames.
            if (ringBuilds >= MaxRingBuildsPerFrame) return null;
            ringBuilds++;
            // An existing ring object is refilled in place instead of reallocated when its orbit
            // changed.
            if (r == null) { r = new Ring(); rings[id] = r; }
            r.Body = o.referenceBody; r.Sma = o.semiMajorAxis; r.Ecc = o.eccentricity;
            r.Inc = o.inclination; r.Lan = o.LAN; r.Arg = o.argumentOfPeriapsis;
            r.Mae = o.meanAnomalyAtEpoch; r.Epoch = o.epoch;
            r.Period = o.period;
            // The time at which the mean anomaly was zero, that is a periapsis passage. The
            // offsets in TOff are measured from it.
            r.TPeri = o.epoch - o.meanAnomalyAtEpoch * o.period / (2 * Math.PI);
            Vector3d body = o.referenceBody.position;
            // Points are spaced evenly in eccentric anomaly; Kepler's equation
            // gives each one's time since periapsis.
            for (int k = 0; k < RingN; k++)
            {
                double Ek = 2 * Math.PI * k / RingN;
                // Mean anomaly over 2π, times the period. With e = 0.5 and k = 64 (E = π/2): M =
                // π/2 − 0.5 ≈ 1.071, so tk ≈ 0.170 P. At k = 128 (E = π), tk = P/2. Since e < 1,
                // tk rises with k.
                double tk = (Ek - o.eccentricity * Math.Sin(Ek)) / (2 * Math.PI) * o.period;
                r.TOff[k] = tk;
                // Stored relative to the body, so the ring stays valid while the body moves;
                // DrawOrbitFast adds the body's current position back.
                r.Rel[k] = o.getPositionAtUT(r.TPeri + tk) - body;
            }
            return r;
        }

        // Index into TOff (plus whole-cycle wraps) of the first ring point at
        // or after t. TOff is sorted ascending within a cycle, so a binary
        // search works. Unwrap turns the index back into cycle and slot.
        static long LowerBound(Ring r, double t)
        {
            double rel = t - r.TPeri;
            double cyc = Math.Floor(rel / r.Period);
            // f is the time since the latest periapsis, in [0, Period), even when t lies before
            // TPeri.
            double f = rel - cyc * r.Period;
            int lo = 0, hi = RingN;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (r.TOff[mid] < f) lo = mid + 1; else hi = mid;
            }
            // The result is a flat index across cycles. For example, t 1.5 periods after TPeri
            // gives cyc 1, and the search finds the first slot with TOff ≥ 0.5 P, giving 256 +
            // that slot.
            return (long)cyc * RingN + lo;
        }

        static void Unwrap(long j, out long cycle, out int idx)
        {
            // Floor division, so negative indices map to the previous cycle. j = −1 gives cycle −1
            // and idx 255; j = 300 gives cycle 1 and idx 44.
            cycle = j >= 0 ? j / RingN : -((-j + RingN - 1) / RingN);
            idx = (int)(j - cycle * RingN);
        }

        // Screen points of the current line, GL-space y-up. A point closer
        // than MinPointGap to the previous visible one is dropped; the
        // endpoints are forced in.
        readonly Vector2[] bufP = new Vector2[2 * RingN + 8];
        readonly float[] bufK = new float[2 * RingN + 8];
        readonly bool[] bufOk = new bool[2 * RingN + 8];
        int bufN;
        Color[] colBuf = new Color[2 * RingN + 8];
        float[] hwBuf = new float[2 * RingN + 8];
        Vector2[] nrmBuf = new Vector2[2 * RingN + 8];

        void AddPoint(Camera cam, Vector3d world, float k, Vector3 camPos,
            Vector3 bodyPos, float bodyRad, bool force)
        {
            // Points past the buffer's end are dropped; the buffers hold two full rings plus spare
            // slots.
            if (bufN >= bufP.Length) return;
            Vector3 p = (Vector3)ScaledSpace.LocalToScaledSpace(world);
            Vector3 sp = cam.WorldToScreenPoint(p);
            // A point counts as visible only when it is in front of the camera and not behind the
            // orbited body.
            bool ok = sp.z > 0 && !Occluded(camPos, p, bodyPos, bodyRad);
            var sv = new Vector2(sp.x, sp.y);
            // Only runs of visible points are thinned. Points around a visibility change are kept,
            // so line runs break at the right place.
            if (!force && bufN > 0 && ok && bufOk[bufN - 1] && (sv - bufP[bufN - 1]).sqrMagnitude < MinPointGap * MinPointGap) return;
            bufP[bufN] = sv; bufK[bufN] = k; bufOk[bufN] = ok; bufN++;
        }

        void DrawOrbitFast(Camera cam, Vessel v, Orbit o, double ut, Color col,
            float alpha, float width, bool trail, double frac)
        {
            // Same test as in DrawOrbit. Anything not clearly elliptic with a finite period longer
            // than a second goes through the sampled path.
            bool periodic = o.eccentricity < 0.999 && o.period > 1 && !double.IsInfinity(o.period) && !double.IsNaN(o.period);
            if (!periodic)
            {
                DrawOrbit(cam, o, ut, col, alpha, width, trail, frac, trail ? TrailSamples : FullSamples);
                return;
            }
            Ring ring = GetRing(v.id, o);
            if (ring == null) return; // ring builds capped for this frame
            double tStart, tEnd;
            // A trail runs from frac of a period ago up to now. The full orbit runs from now up to
            // one period ahead.
            if (trail) { tStart = ut - frac * o.period; tEnd = ut; }
            else { tStart = ut; tEnd = ut + o.period; }
            double span = tEnd - tStart;
            if (span < 0.001) return;
            Vector3 bodyPos = (Vector3)ScaledSpace.LocalToScaledSpace(o.referenceBody.position);
            float bodyRad = (float)(o.referenceBody.Radius * ScaledSpace.InverseScaleFactor);
            Vector3 camPos = cam.transform.position;
            Vector3d center = o.referenceBody.position;
            bufN = 0;
            // The exact start and end positions are forced in, so the line meets the vessel's
            // current position even between ring points.
            AddPoint(cam, o.getPositionAtUT(tStart), 0, camPos, bodyPos, bodyRad, true);
            // j1 is exclusive: the loop visits every ring point with time in [tStart, tEnd),
            // crossing periapsis as needed.
            long j0 = LowerBound(ring, tStart), j1 = LowerBound(ring, tEnd);
            for (long j = j0; j < j1; j++)
            {
                long cyc; int idx;
                Unwrap(j, out cyc, out idx);
                double tAbs = ring.TPeri + cyc * ring.Period + ring.TOff[idx];
                // k is normalised time along the span: 0 at the oldest point and 1 at the newest.
                AddPoint(cam, center + ring.Rel[idx], (float)((tAbs - tStart) / span),
                    camPos, bodyPos, bodyRad, false);
            }
            AddPoint(cam, o.getPositionAtUT(tEnd), 1, camPos, bodyPos, bodyRad, true);
            if (bufN < 2) return;

            float f = Mathf.Clamp01((float)frac);
            // Longer trails keep more alpha and width at their old end. For frac 0.5, f0 = 0.15
            // and f1 = 0.35.
            float f0 = Mathf.Lerp(0f, 0.3f, f);
            float f1 = Mathf.Lerp(0.15f, 0.55f, f);
            int pn = bufN;
            // Per-point colour + half the line's thickness, and per-point
            // normal, so the direction lookup runs once per point instead of
            // once per segment end.
            if (colBuf.Length < pn) { colBuf = new Color[pn + 64]; hwBuf = new float[pn + 64]; nrmBuf = new Vector2[pn + 64]; }
            for (int i = 0; i < pn; i++)
            {
                float kk = bufK[i];
                Color c = trail ? Color.Lerp(col, Color.white, 0.5f * kk * kk) : col;
                // Trail alpha rises from f0 to full as k^1.5; the full orbit's alpha falls
                // linearly to 40% at one period ahead. Trail colour whitens toward the vessel,
                // reaching 50% white at k = 1.
                c.a = alpha * (trail ? f0 + (1f - f0) * Mathf.Pow(kk, 1.5f) : 1f - 0.6f * kk);
                float wint = trail ? width * Mathf.Lerp(f1, 1f, Mathf.Sqrt(kk)) : width;
                if (trail)
                {
                    // Below k = 0.2, width scales linearly to zero and alpha follows a smoothstep.
                    // At k = 0.1 both drop to half.
                    float tapered = Mathf.Clamp01(kk / 0.2f);
                    wint *= tapered;
                    c.a *= Mathf.SmoothStep(0f, 1f, tapered);
                }
                colBuf[i] = c; hwBuf[i] = wint * 0.5f;

                var nm = Vector2.zero;
                // The normal averages the incoming and outgoing directions where both neighbours
                // are visible, which keeps corners joined without gaps.
                if (i > 0 && bufOk[i - 1] && bufOk[i]) nm += (bufP[i] - bufP[i - 1]).normalized;
                if (i < pn - 1 && bufOk[i + 1] && bufOk[i]) nm += (bufP[i + 1] - bufP[i]).normalized;
                // An isolated point has no direction, so it falls back to a vertical normal; such
                // a point is never drawn, as runs need two points.
                if (nm.sqrMagnitude < 1e-6f) nm = Vector2.right;
                nm.Normalize();
                // Rotates the direction by +90° to get the side offset.
                nrmBuf[i] = new Vector2(-nm.y, nm.x);
            }
            // Each run of visible points becomes two triangle strips, one per
            // side, fading from the line's centre to transparent at its edge.
            int runStart = 0;
            while (runStart < pn)
            {
                // Hidden points break the line, so behind-body and behind-camera stretches leave
                // gaps.
                if (!bufOk[runStart]) { runStart++; continue; }
                int runEnd = runStart;
                while (runEnd + 1 < pn && bufOk[runEnd + 1]) runEnd++;
                if (runEnd > runStart)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        GL.Begin(GL.TRIANGLE_STRIP);
                        for (int i = runStart; i <= runEnd; i++)
                        {
                            Color cc = colBuf[i];
                            Color cz = cc; cz.a = 0f;
                            Vector2 p = bufP[i];
                            // Each strip alternates a transparent edge vertex and an opaque centre
                            // vertex. With side −1 and +1 this gives a line that is solid in the
                            // middle and soft at both edges.
                            Vector2 edge = p + nrmBuf[i] * (hwBuf[i] * side);
                            GL.Color(cz); GL.Vertex3(edge.x, edge.y, 0);
                            GL.Color(cc); GL.Vertex3(p.x, p.y, 0);
                        }
                        GL.End();
                    }
                }
                runStart = runEnd + 1;
            }
        }

        /// <summary>
        /// Samples the orbit evenly in time and draws each segment as quads. Open orbits reach this
        /// path from DrawOrbitFast.
        /// </summary>
        void DrawOrbit(Camera cam, Orbit o, double ut, Color col, float alpha, float width, bool trail, double frac, int samples)
        {
            double t0, t1;
            bool periodic = o.eccentricity < 0.999 && o.period > 1 && !double.IsInfinity(o.period) && !double.IsNaN(o.period);
            if (periodic)
            {
                if (trail) { t0 = ut - frac * o.period; t1 = ut; }
                else { t0 = ut; t1 = ut + o.period; }
            }
            else
            {
                // Open or near-parabolic orbit: span up to the next patch
                // transition, with 2e6 s standing in when that time is
                // missing, non-positive or beyond 3e7 s.
                double tte = o.timeToTransition1;
                if (double.IsInfinity(tte) || double.IsNaN(tte) || tte <= 0 || tte > 3e7) tte = 2e6;
                // Never reach back before the start of the patch.
                double lead = Math.Min(tte, Math.Max(0, ut - o.StartUT));
                // Reaches back 0.6 × frac × tte, capped by lead: tte = 1e6 s and frac 0.5 give
                // 3e5 s, unless the patch began more recently.
                if (trail) { t0 = ut - Math.Min(lead, tte * 0.3 * frac * 2.0); t1 = ut; }
                else { t0 = ut - lead; t1 = ut + tte; }
            }
            // A span under a millisecond, for example when the patch has only just begun and a
            // trail has no history, draws nothing.
            if (t1 - t0 < 0.001) return;

            Vector3 bodyPos = (Vector3)ScaledSpace.LocalToScaledSpace(o.referenceBody.position);
            float bodyRad = (float)(o.referenceBody.Radius * ScaledSpace.InverseScaleFactor);
            Vector3 camPos = cam.transform.position;

            bool havePrev = false;
            Vector2 prev = Vector2.zero;
            Color prevCol = col;
            float prevW = width;
            bool prevOk = false;
            GL.Begin(GL.QUADS);
            for (int i = 0; i <= samples; i++)
            {
                float k01 = (float)i / samples;
                double ut2 = t0 + (t1 - t0) * k01;
                Vector3 p = (Vector3)ScaledSpace.LocalToScaledSpace(o.getPositionAtUT(ut2));
                Vector3 sp = cam.WorldToScreenPoint(p);
                // Segments are drawn only between two visible samples, so hidden stretches leave
                // gaps rather than lines across the body.
                bool ok = sp.z > 0 && !Occluded(camPos, p, bodyPos, bodyRad);
                var scr = new Vector2(sp.x, sp.y);
                Color c = trail ? Color.Lerp(col, Color.white, 0.5f * k01 * k01) : col;
                float pFrac = Mathf.Clamp01((float)frac);
                float f0 = Mathf.Lerp(0f, 0.3f, pFrac);
                float f1 = Mathf.Lerp(0.15f, 0.55f, pFrac);
                // Same fade and taper curves as DrawOrbitFast, with the sample's time fraction k01
                // in place of the ring point's k.
                c.a = alpha * (trail ? f0 + (1f - f0) * Mathf.Pow(k01, 1.5f) : 1f - 0.6f * k01);
                float w = trail ? width * Mathf.Lerp(f1, 1f, Mathf.Sqrt(k01)) : width;
                // The oldest fifth of a trail tapers to nothing in width and alpha.
                if (trail)
                {
                    float tapered = Mathf.Clamp01(k01 / 0.2f);
                    w *= tapered;
                    c.a *= Mathf.SmoothStep(0f, 1f, tapered);
                }
                if (havePrev && ok && prevOk)
                {
                    // Each segment is a ribbon fading from its centre line to
                    // both edges, its width and colour blended along it.
                    Vector2 d = scr - prev;
                    float len = d.magnitude;
                    // Segments shorter than 0.05 px are skipped, as their direction would be
                    // unreliable.
                    if (len > 0.05f)
                    {
                        Vector2 du = d / len;
                        Vector2 nrm = new Vector2(-du.y, du.x);
                        float s = 0;
                        while (s < len)
                        {
                            float step = len - s;
                            float a0 = s / len; float a1 = (s + step) / len;
                            Ribbon(prev + du * s, prev + du * (s + step),
                                nrm * (Mathf.Lerp(prevW, w, a0) * 0.5f),
                                nrm * (Mathf.Lerp(prevW, w, a1) * 0.5f),
                                Color.Lerp(prevCol, c, a0), Color.Lerp(prevCol, c, a1));
                            s += step;
                        }
                    }
                }
                // The current sample becomes the previous one even when hidden, so the next
                // segment is also skipped.
                havePrev = true; prev = scr; prevCol = c; prevW = w; prevOk = ok;
            }
            GL.End();
        }

        /// <summary>
        /// Emits two quads for one segment: one from the −normal edge to the centre line, one from
        /// the centre line to the +normal edge. Edge vertices are transparent.
        /// </summary>
        static void Ribbon(Vector2 a, Vector2 b, Vector2 na, Vector2 nb, Color ca, Color cb)
        {
            Color ta = ca; ta.a = 0f; Color tb = cb; tb.a = 0f;
            GL.Color(ta); GL.Vertex3(a.x - na.x, a.y - na.y, 0);
            GL.Color(ca); GL.Vertex3(a.x, a.y, 0);
            GL.Color(cb); GL.Vertex3(b.x, b.y, 0);
            GL.Color(tb); GL.Vertex3(b.x - nb.x, b.y - nb.y, 0);
            GL.Color(ca); GL.Vertex3(a.x, a.y, 0);
            GL.Color(ta); GL.Vertex3(a.x + na.x, a.y + na.y, 0);
            GL.Color(tb); GL.Vertex3(b.x + nb.x, b.y + nb.y, 0);
            GL.Color(cb); GL.Vertex3(b.x, b.y, 0);
        }

        /// <summary>
        /// Ray–sphere test: is the body in front of the point as seen from the camera?
        /// </summary>
        static bool Occluded(Vector3 cam, Vector3 pt, Vector3 center, float radius)
        {
            Vector3 to = pt - cam;
            float dist = to.magnitude;
            if (dist < 0.0001f) return false;
            Vector3 d = to / dist;
            Vector3 oc = center - cam;
            float tca = Vector3.Dot(oc, d);
            // A body centre behind the camera, or farther along the ray than the point, can't hide
            // it.
            if (tca <= 0 || tca >= dist) return false;
            float d2 = (oc - d * tca).sqrMagnitude;
            // d2 is the squared distance from the body centre to the sight line. Comparing it to
            // 0.98 r² (about 0.99 r) lets points just past the limb still show.
            return d2 < radius * radius * 0.98f;
        }
    }
}
