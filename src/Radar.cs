/*
 * Drives ship-map interference from timestamps in realtimeSinceStartup. Noise, LocalFlash and
 * Freeze write flash windows or a freeze deadline and raise Any. BeforeConditions and
 * AfterConditions bracket code that reads an inCaves flag. AfterUpdate is called per frame with a
 * renderer, applies the camera state, and clears Any once nothing is pending or forced. Clear
 * drops every schedule and undoes the forced camera and overlay state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SignalInterference
{
    // Ship map interference. A flash either forces the lost-signal overlay on or turns the map
    // camera off and draws static into its render texture; a freeze turns the camera off so
    // the render texture keeps the last frame. AfterUpdate runs after the game's own update,
    // so the camera toggle sticks.
    internal static class Radar
    {
        /// <summary>
        /// Flash window bounds. Only the first _flashCount entries are read, and that count is at
        /// most 3.
        /// </summary>
        private static readonly float[] FlashStart = new float[4];
        private static readonly float[] FlashEnd = new float[4];

        /// <summary>
        /// Raised by every scheduling call. It is lowered only by AfterUpdate or Clear.
        /// </summary>
        internal static bool Any;
        private static int _flashCount;
        /// <summary>
        /// A deadline in realtime. The freeze is over once the clock passes it, so 0 means no
        /// freeze.
        /// </summary>
        private static float _freezeUntil;
        private static bool _forcedUI;
        /// <summary>
        /// Set only when this class disabled the camera, so the camera is re-enabled only in that
        /// case.
        /// </summary>
        private static bool _camForced;
        private static bool _loggedNoUI;
        private static bool _loggedNoRT;
        private static Texture2D _noise;
        /// <summary>
        /// Accessors for private renderer fields. A failed lookup leaves them null, and they are
        /// resolved once and not retried.
        /// </summary>
        private static AccessTools.FieldRef<ManualCameraRenderer, bool> _inCaves;
        private static AccessTools.FieldRef<ManualCameraRenderer, bool> _screenOn;
        private static bool _refsInit;

        private static void InitRefs()
        {
            if (_refsInit) return;
            _refsInit = true;
            try { _inCaves = AccessTools.FieldRefAccess<ManualCameraRenderer, bool>("playerIsInCaves"); } catch { }
            try { _screenOn = AccessTools.FieldRefAccess<ManualCameraRenderer, bool>("isScreenOn"); } catch { }
        }

        // no map during the ship phase
        private static ManualCameraRenderer Map()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.inShipPhase) return null;
            return sor.mapScreen;
        }

        private static bool ScreenOn(ManualCameraRenderer m)
        {
            InitRefs();
            if (m == null) return false;
            // If the field cannot be read, the screen is assumed to be on.
            if (_screenOn == null) return true;
            try { return _screenOn.Invoke(m); } catch { return true; }
        }

        // queue N static flashes over the coming seconds; false when the radar was off
        internal static bool Noise(int seed, int count)
        {
            ManualCameraRenderer m = Map();
            if (m == null) return false;
            // The same seed always gives the same flash schedule.
            System.Random r = new System.Random(seed);
            float t = Time.realtimeSinceStartup;
            // The count is clamped, so 5 gives 3 flashes and 0 gives 1. Any earlier schedule is
            // overwritten.
            _flashCount = Mathf.Clamp(count, 1, 3);
            for (int i = 0; i < _flashCount; i++)
            {
                // With count 2, flash 0 starts now and lasts 0.3 to 1.5 s. After a gap of 0.2 to
                // 0.8 s, flash 1 lasts 0.3 to 1.5 s. Three flashes span at most 6.1 s.
                if (i > 0) t += 0.2f + (float)r.NextDouble() * 0.6f;
                FlashStart[i] = t;
                t += 0.3f + (float)r.NextDouble() * 1.2f;
                FlashEnd[i] = t;
            }
            Any = true;
            // The schedule is stored even when the screen is off. The return value only reports
            // the screen state.
            return ScreenOn(m);
        }

        // single flash starting now
        internal static bool LocalFlash(float seconds)
        {
            ManualCameraRenderer m = Map();
            if (m == null) return false;
            float now = Time.realtimeSinceStartup;
            _flashCount = 1;
            FlashStart[0] = now;
            // Replaces any queued Noise flashes. Here the length is not clamped.
            FlashEnd[0] = now + seconds;
            Any = true;
            return ScreenOn(m);
        }

        internal static bool Freeze(float seconds)
        {
            ManualCameraRenderer m = Map();
            if (m == null) return false;
            // The freeze length is clamped to 0.5 to 10 s. Scheduled flashes are left as they are.
            _freezeUntil = Time.realtimeSinceStartup + Mathf.Clamp(seconds, 0.5f, 10f);
            Any = true;
            return ScreenOn(m);
        }

        private static bool InFlash(float now)
        {
            // A window counts from its start up to, but not including, its end.
            for (int i = 0; i < _flashCount; i++) if (now >= FlashStart[i] && now < FlashEnd[i]) return true;
            return false;
        }

        private static bool Pending(float now)
        {
            if (now < _freezeUntil) return true;
            for (int i = 0; i < _flashCount; i++) if (now < FlashEnd[i]) return true;
            return false;
        }

        private static bool UseOverlay(ManualCameraRenderer m)
        {
            // Static always uses drawn static. In AfterUpdate, LostSignal never draws it, so with
            // LostSignal and no overlay, a flash shows nothing.
            if (DayState.NoiseStyleValue == (int)NoiseStyle.Static) return false;
            // The overlay is used only when the style is not Static and the renderer has a
            // LostSignalUI.
            if (m.LostSignalUI != null) return true;
            if (!_loggedNoUI)
            {
                _loggedNoUI = true;
                Plugin.Log.LogInfo("The ship map has no lost-signal overlay; map noise uses drawn static.");
            }
            return false;
        }

        // forces inCaves true during an overlay flash; the returned state (0 untouched,
        // 1 was false, 2 was true) lets AfterConditions restore the caller's value
        internal static int BeforeConditions(ManualCameraRenderer m, ref bool inCaves)
        {
            ManualCameraRenderer map = Map();
            // Only the ship's current map screen is affected. Other renderers, and any call during
            // the ship phase, are left alone.
            if (map == null || m != map) return 0;
            if (!InFlash(Time.realtimeSinceStartup) || !UseOverlay(m)) return 0;
            // A caller's inCaves of false gives state 1, and AfterConditions puts it back to
            // false. A caller's true gives 2.
            int state = inCaves ? 2 : 1;
            inCaves = true;
            _forcedUI = true;
            return state;
        }

        internal static void AfterConditions(int state, ref bool inCaves)
        {
            if (state != 0) inCaves = (state == 2);
        }

        private static void RestoreUI(ManualCameraRenderer m)
        {
            _forcedUI = false;
            // The overlay is set back to the renderer's real inCaves value. It falls back to false
            // if that value cannot be read.
            if (m == null || m.LostSignalUI == null) return;
            InitRefs();
            bool inCaves = false;
            try { if (_inCaves != null) inCaves = _inCaves.Invoke(m); } catch { }
            m.LostSignalUI.SetActive(inCaves);
        }

        internal static void AfterUpdate(ManualCameraRenderer m)
        {
            ManualCameraRenderer map = Map();
            if (map == null || m != map) return;
            float now = Time.realtimeSinceStartup;
            bool frozen = now < _freezeUntil;
            // Drawn static needs an active flash, no overlay, and a style other than LostSignal.
            bool staticFlash = InFlash(now) && !UseOverlay(m) && DayState.NoiseStyleValue != (int)NoiseStyle.LostSignal;
            if ((frozen || staticFlash) && m.cam != null)
            {
                // A disabled camera stops rendering, so the render texture keeps its last frame.
                // During a static flash, noise is then drawn over that frame.
                m.cam.enabled = false;
                _camForced = true;
                if (staticFlash) DrawStatic(m.cam);
            }
            else if (_camForced)
            {
                _camForced = false;
                if (m.cam != null) m.cam.enabled = true;
            }
            // The overlay flag is dropped as soon as no flash is active.
            if (_forcedUI && !InFlash(now)) _forcedUI = false;
            // Any stays up while a window is still ahead or the camera or overlay is still forced.
            if (!Pending(now) && !_camForced && !_forcedUI) Any = false;
        }

        // cached opaque grayscale noise texture (96x96), blitted into the map's render texture
        // at a random offset each frame. Hide flags keep it out of saved assets.
        private static void DrawStatic(Camera cam)
        {
            RenderTexture rt = cam.targetTexture;
            if (rt == null)
            {
                if (!_loggedNoRT)
                {
                    _loggedNoRT = true;
                    Plugin.Log.LogInfo("Map camera has no render texture; drawn static is skipped.");
                }
                return;
            }
            if (_noise == null)
            {
                // Built once and cached. Point filtering keeps the grains sharp, and Repeat
                // wrapping lets the scaled blit tile it.
                Texture2D t = new Texture2D(96, 96, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Repeat;
                t.hideFlags = HideFlags.HideAndDontSave;
                _noise = t;
                System.Random r = new System.Random(77);
                Color32[] px = new Color32[96 * 96];
                for (int i = 0; i < px.Length; i++)
                {
                    // The upper bound is exclusive, so grey levels run from 20 to 234. The fixed
                    // seed gives the same pattern every time.
                    byte v = (byte)r.Next(20, 235);
                    px[i] = new Color32(v, v, v, 255);
                }
                _noise.SetPixels32(px);
                _noise.Apply(false, false);
            }
            // Scale 2.5 tiles the texture across the target, and the random offset in 0 to 1
            // shifts the grain each frame.
            try { Graphics.Blit(_noise, rt, new Vector2(2.5f, 2.5f), new Vector2((float)Effects.LocalRng.NextDouble(), (float)Effects.LocalRng.NextDouble())); }
            catch (Exception e)
            {
                // Shares the flag with the missing-texture message, so at most one of these two
                // messages is ever logged.
                if (!_loggedNoRT) { _loggedNoRT = true; Plugin.Log.LogWarning("Drawing map static failed: " + e.Message); }
            }
        }

        internal static void Clear()
        {
            _flashCount = 0;
            _freezeUntil = 0f;
            StartOfRound sor = StartOfRound.Instance;
            // Reads mapScreen directly instead of through Map, so cleanup also runs during the
            // ship phase.
            ManualCameraRenderer m = sor != null ? sor.mapScreen : null;
            if (_forcedUI) RestoreUI(m);
            if (_camForced)
            {
                _camForced = false;
                if (m != null && m.cam != null) m.cam.enabled = true;
            }
            Any = false;
        }
    }
}
