using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;
using Object = UnityEngine.Object;

namespace Uncover
{
    /// <summary>Raise the map zoom limits to fit the whole world, and past
    /// zoom 6 swap the map window's texture for a cached world-extent
    /// overview texture. While the overview is active the chunk-map scroll
    /// and full-map updates are skipped; hiding it restores the map
    /// texture.</summary>
    [Preserve]
    [HarmonyPatch(typeof(XUiC_MapArea))]
    public static class MapZoomPatches
    {
        /// <summary>
        /// One overview per map window. Entries are created on first positioning and are only
        /// removed by the Cleanup postfix, which also frees the texture.
        /// </summary>
        static readonly Dictionary<XUiC_MapArea, Overview> States =
            new Dictionary<XUiC_MapArea, Overview>();

        const float VanillaMaxZoom = 6.15f;
        const float VanillaMinZoom = 0.7f;

        // At zoom scale 1 the map window spans 336 world blocks across.
        const float BlocksAcrossViewAtZoom1 = 336f;
        const float SwitchZoom = 6f;
        const float ZoomPadding = 1.05f; // 5% margin around the world

        /// <summary>
        /// Never returns less than the vanilla limit, and falls back to it when there is no world
        /// or no extent. For example, an 8,192-block span gives 8192 * 1.05 / 336 ≈ 25.6.
        /// </summary>
        public static float MaxZoomScale()
        {
            World world = GameManager.Instance == null
                ? null : GameManager.Instance.World;
            if (world == null || !world.GetWorldExtent(out Vector3i min, out Vector3i max))
                return VanillaMaxZoom;
            float spanBlocks = Mathf.Max(max.x - min.x, max.z - min.z);
            return Mathf.Max(VanillaMaxZoom,
                spanBlocks * ZoomPadding / BlocksAcrossViewAtZoom1);
        }

        /// <summary>Mark all overviews stale so they are rebuilt on their
        /// next show.</summary>
        public static void InvalidateOverviews()
        {
            foreach (var state in States.Values)
                state.dirty = true;
        }

        static Overview GetState(XUiC_MapArea _area)
        {
            if (!States.TryGetValue(_area, out var state))
            {
                state = new Overview();
                States.Add(_area, state);
            }
            return state;
        }

        // Replace the vanilla max-zoom constant in Update with the
        // world-scaled limit.
        [HarmonyPatch("Update")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Update_Transpiler(
            IEnumerable<CodeInstruction> _instructions)
        {
            // Every ldc.r4 6.15 in Update is swapped for a call that pushes a float, so the stack
            // shape is unchanged. The match is on the exact float value, so a different literal is
            // left alone.
            int replaced = 0;
            foreach (var instruction in _instructions)
            {
                if (instruction.opcode == OpCodes.Ldc_R4
                    && instruction.operand is float operand && operand == VanillaMaxZoom)
                {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(MapZoomPatches), nameof(MaxZoomScale)));
                    continue;
                }
                yield return instruction;
            }
            // Zero matches means the literal moved. Scroll zoom still uses the raised limit, but
            // Update keeps the vanilla one.
            if (replaced == 0)
                Log.Warning("[Uncover] XUiC_MapArea.Update: max-zoom constant not found; gamepad zoom stays at vanilla limit.");
        }

        // Scroll step grows linearly with zoom past the vanilla maximum;
        // Shift scrolls by five times the current zoom per step.
        [HarmonyPatch("onMapScrolled")]
        [HarmonyPrefix]
        public static bool OnMapScrolled_Prefix(
            XUiC_MapArea __instance, float _delta)
        {
            float zoom = __instance.zoomScale;
            // The step is 6 up to zoom 6.15 and then grows with zoom. At zoom 12.3 it is 6 * 2 =
            // 12. With Shift at zoom 10 it is 50.
            float step = InputUtils.ShiftKeyPressed
                ? 5f * zoom
                : 6f * Mathf.Max(1f, zoom / VanillaMaxZoom);
            // The same bounds are recomputed on every scroll, so a larger world extent takes
            // effect without a restart.
            __instance.targetZoomScale =
                Utils.FastClamp(zoom - _delta * step, VanillaMinZoom, MaxZoomScale());
            Audio.Manager.PlayInsidePlayerHead(
                _delta < 0f ? "map_zoom_in" : "map_zoom_out", -1, 0f, false, false);
            __instance.closeAllPopups();
            // Returning false skips the original scroll handler, so its own clamp never applies.
            return false;
        }

        // Beyond the switch zoom, show the cached overview instead of the
        // chunk map.
        [HarmonyPatch("positionMap")]
        [HarmonyPrefix]
        public static bool PositionMap_Prefix(XUiC_MapArea __instance)
        {
            var state = GetState(__instance);
            // EnsureReady fails when there is no texture, no world or no extent. In that case the
            // chunk map stays in use even above the switch zoom.
            if (__instance.zoomScale > SwitchZoom && state.EnsureReady(__instance))
            {
                state.Show(__instance);
                return false;
            }
            // Called on every chunk-map positioning. Hide returns at once unless the overview was
            // showing.
            state.Hide(__instance);
            return true;
        }

        // Skip the chunk-map scroll update while the overview is shown.
        [HarmonyPatch("updateMapForScroll")]
        [HarmonyPrefix]
        public static bool UpdateMapForScroll_Prefix(XUiC_MapArea __instance)
        {
            // No state entry means the overview was never shown for this window, so the original
            // always runs.
            return !States.TryGetValue(__instance, out var state) || !state.active;
        }

        // Skip the full chunk-map update while the overview is shown.
        [HarmonyPatch("updateFullMap")]
        [HarmonyPrefix]
        public static bool UpdateFullMap_Prefix(XUiC_MapArea __instance)
        {
            return !States.TryGetValue(__instance, out var state) || !state.active;
        }

        // After a full map update, mark the overview stale and the minimap
        // texture dirty.
        [HarmonyPatch("updateFullMap")]
        [HarmonyPostfix]
        public static void UpdateFullMap_Postfix(XUiC_MapArea __instance)
        {
            // This only marks the overview stale. The rebuild happens on a later Show, subject to
            // the build cooldown.
            if (States.TryGetValue(__instance, out var state))
                state.dirty = true;
            MinimapTexture.MarkDirty();
        }

        [HarmonyPatch("Cleanup")]
        [HarmonyPostfix]
        public static void Cleanup_Postfix(XUiC_MapArea __instance)
        {
            if (States.TryGetValue(__instance, out var state))
            {
                // The texture is destroyed before the entry is dropped, so no texture outlives its
                // window.
                state.Destroy();
                States.Remove(__instance);
            }
        }

        /// <summary>One map window's overview state: a world-extent texture
        /// (at most 2,048 px of world per axis, plus a margin) swapped in
        /// for the map texture, sampled from the static world map or the
        /// local player's map chunk database.</summary>
        private sealed class Overview
        {
            const int MaxTexPxPerAxis = 2048;
            const int MarginPx = 128;
            const float BuildCooldownSeconds = 2f;
            const float RevealRefreshSeconds = 3f;

            public bool active;
            public bool dirty;

            private Texture2D tex;
            private Color32[] pixels;
            private World world; // world the texture was built for
            private int texSize;
            private int blocksPerPx;
            private int originX;
            private int originZ;
            private int regionW;
            private int regionH;
            private int minX;
            private int minZ;
            private int maxX;
            private int maxZ;
            /// <summary>
            /// Negative infinity means the first build is never held back by the cooldown.
            /// </summary>
            private float lastBuildTime = float.NegativeInfinity;
            // While the reveal process runs, re-sample on a fixed interval.
            private float nextRevealRefresh;

            public bool EnsureReady(XUiC_MapArea _area)
            {
                if (_area.xuiTexture == null)
                    return false;
                World liveWorld = GameManager.Instance != null
                    ? GameManager.Instance.World
                    : null;
                if (liveWorld == null)
                    return false;
                // The built texture is reused as long as the live world is the one it was built
                // for. A new world rebuilds it from scratch.
                if (tex != null && liveWorld == world)
                    return true;
                // This runs before the extent check. If the extent then fails, tex and world stay
                // null and the next call tries again.
                Destroy();

                if (!liveWorld.GetWorldExtent(out Vector3i min, out Vector3i max))
                    return false;

                world = liveWorld;
                minX = min.x;
                minZ = min.z;
                maxX = max.x;
                maxZ = max.z;

                // Chunk-aligned bounds; blocksPerPx is the smallest power
                // of two keeping the span within the max texture axis.
                int chunkMinX = World.toChunkXZ(minX) * 16;
                int chunkMinZ = World.toChunkXZ(minZ) * 16;
                int spanX = (World.toChunkXZ(maxX - 1) + 1) * 16 - chunkMinX;
                int spanZ = (World.toChunkXZ(maxZ - 1) + 1) * 16 - chunkMinZ;
                int bigSpan = Mathf.Max(spanX, spanZ);
                blocksPerPx = 1;
                // Capped at 16 so each chunk maps to a whole number of pixels (16 / blocksPerPx).
                // Past 16 * 2,048 blocks the region exceeds 2,048 px. For an 8,192-block span the
                // value goes 1, 2, 4 and stops at 4, because 8192 / 4 = 2048 is not above the cap.
                while (blocksPerPx < 16 && bigSpan / blocksPerPx > MaxTexPxPerAxis)
                    blocksPerPx *= 2;

                regionW = spanX / blocksPerPx;
                regionH = spanZ / blocksPerPx;
                // The texture is square, with a 128 px transparent margin on every side. In the
                // 8,192-block example this is 2048 + 256 = 2304 px.
                texSize = Mathf.Max(regionW, regionH) + MarginPx * 2;
                // World block coordinates of texture pixel 0, one margin-width outside the
                // chunk-aligned minimum. At 4 blocks/px that is chunkMinX - 512.
                originX = chunkMinX - MarginPx * blocksPerPx;
                originZ = chunkMinZ - MarginPx * blocksPerPx;
                tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false)
                {
                    name = "Uncover.mapOverview",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                // A fresh Color32 array is all (0,0,0,0). Uploading it shows a transparent texture
                // until the first build fills it.
                pixels = new Color32[texSize * texSize];
                tex.SetPixels32(pixels);
                tex.Apply(false);
                // Forces a build on the first Show, since the pixels are still empty.
                dirty = true;
                lastBuildTime = float.NegativeInfinity;
                Log.Out(
                    "[Uncover] Map overview: {0}px, 1px = {1} block(s), world span {2}x{3}.",
                    texSize,
                    blocksPerPx,
                    spanX,
                    spanZ
                );
                return true;
            }

            public void Show(XUiC_MapArea _area)
            {
                active = true;
                if (_area.xuiTexture.Texture != tex)
                    _area.xuiTexture.Texture = tex;

                // While the reveal process runs, mark the overview stale on
                // a fixed cadence; rebuilds are limited by a cooldown.
                float now = Time.unscaledTime;
                if (UncoverProcess.IsRunning && now >= nextRevealRefresh)
                {
                    dirty = true;
                    nextRevealRefresh = now + RevealRefreshSeconds;
                }
                // If the cooldown blocks the rebuild, dirty stays set, so the rebuild happens on a
                // later frame.
                if (dirty && now - lastBuildTime >= BuildCooldownSeconds)
                    Build(_area);
                // Framing is updated on every Show, including frames that do not rebuild.
                PositionView(_area);
            }

            public void Hide(XUiC_MapArea _area)
            {
                if (!active)
                    return;
                active = false;
                // The map texture is only restored when it is not already set, which avoids
                // needless reassignment.
                if (_area.xuiTexture != null && _area.mapTexture != null
                    && _area.xuiTexture.Texture != _area.mapTexture)
                    _area.xuiTexture.Texture = _area.mapTexture;
                // Reposition the chunk map on the point the overview was
                // centered on.
                if (world != null && GameManager.Instance != null
                    && GameManager.Instance.World == world
                    && _area.localPlayer != null)
                {
                    Vector2 pos = _area.mapMiddlePosPixel;
                    _area.PositionMapAt(new Vector3(pos.x, 0f, pos.y));
                }
            }

            public void Destroy()
            {
                // Dirty and lastBuildTime are left as they are. EnsureReady resets both when it
                // rebuilds.
                if (tex != null)
                {
                    Object.Destroy(tex);
                    tex = null;
                }
                pixels = null;
                world = null;
                active = false;
            }

            /// <summary>Framing for the map window: 336 blocks across at
            /// zoom 1, scaling linearly, with the view center clamped to the
            /// world per axis.</summary>
            private void PositionView(XUiC_MapArea _area)
            {
                // The view span in blocks. At zoom 10 that is 3,360 blocks.
                float span = BlocksAcrossViewAtZoom1 * _area.zoomScale;
                Vector2 middle = _area.mapMiddlePosPixel;
                middle.x = ClampViewCenter(middle.x, minX, maxX, span);
                middle.y = ClampViewCenter(middle.y, minZ, maxZ, span);
                _area.mapMiddlePosPixel = middle;
                // In the 8,192-block example this is 2304 * 4 = 9,216 blocks, so at zoom 10
                // mapScale ≈ 3360 / 9216 ≈ 0.365.
                float textureSpan = texSize * blocksPerPx; // blocks covered by the texture
                _area.mapScale = span / textureSpan;
                // Offset of the view's low corner in 0..1 texture space, measured from the texture
                // origin (which includes the margin).
                _area.mapPos = new Vector2(
                    (middle.x - span * 0.5f - originX) / textureSpan,
                    (middle.y - span * 0.5f - originZ) / textureSpan
                );

                const int viewSize = 2048;
                float bgInset = (viewSize - span) * 0.5f;
                _area.mapBGPos = new Vector2(
                    (bgInset + middle.x) / viewSize,
                    (bgInset + middle.y) / viewSize
                );
            }

            /// <summary>Keep the view window inside the world on one axis:
            /// snap to the world center when it's narrower than the view,
            /// otherwise clamp the middle to the interior.</summary>
            private static float ClampViewCenter(
                float _center, float _min, float _max, float _viewSpan)
            {
                // When the world fits inside the view on this axis, clamping would cross over (min
                // + half > max - half). Centering avoids that.
                if (_max - _min <= _viewSpan)
                    return (_min + _max) * 0.5f;
                float half = _viewSpan * 0.5f;
                return Mathf.Clamp(_center, _min + half, _max - half);
            }

            private void Build(XUiC_MapArea _area)
            {
                // Set before the database check. A missing database therefore still waits out the
                // cooldown, while dirty stays set so the build is retried.
                lastBuildTime = Time.unscaledTime;
                var stopwatch = Stopwatch.StartNew();

                if (_area.showStaticData && _area.staticWorldTexture != null)
                    BuildFromStaticMap(_area);
                else
                {
                    var db = _area.localPlayer != null
                        && _area.localPlayer.ChunkObserver != null
                        ? _area.localPlayer.ChunkObserver.mapDatabase
                        : null;
                    if (db == null)
                        return;
                    BuildFromMapDatabase(db);
                }

                // Cleared only after a full sample, so an aborted build is retried.
                dirty = false;
                tex.SetPixels32(pixels);
                tex.Apply(false);
                Log.Out("[Uncover] Map overview built in {0:0.00}s (main thread).",
                    stopwatch.Elapsed.TotalSeconds);
            }

            /// <summary>Sample each chunk's map colors (16x16 per chunk)
            /// every blocksPerPx blocks onto the overview grid; chunks
            /// without map colors are cleared to transparent.</summary>
            private void BuildFromMapDatabase(IMapChunkDatabase _db)
            {
                var outPx = pixels;
                var transparent = new Color32(0, 0, 0, 0);
                // An integer because blocksPerPx is a power of two no greater than 16. At 4
                // blocks/px each chunk covers 4x4 pixels.
                int box = 16 / blocksPerPx; // overview px per chunk axis

                int cMinX = World.toChunkXZ(minX);
                int cMaxX = World.toChunkXZ(maxX - 1);
                int cMinZ = World.toChunkXZ(minZ);
                int cMaxZ = World.toChunkXZ(maxZ - 1);
                for (int cz = cMinZ; cz <= cMaxZ; cz++)
                {
                    // Origin is chunk-aligned minus whole pixels, so this division is exact.
                    // Chunks whose box would leave the texture are skipped rather than clipped.
                    int py0 = (cz * 16 - originZ) / blocksPerPx;
                    if (py0 < 0 || py0 + box > texSize)
                        continue;
                    for (int cx = cMinX; cx <= cMaxX; cx++)
                    {
                        int px0 = (cx * 16 - originX) / blocksPerPx;
                        if (px0 < 0 || px0 + box > texSize)
                            continue;

                        // Colors are indexed z * 16 + x within the chunk. At 4 blocks/px, overview
                        // pixel (1, 2) reads colors[2*4*16 + 1*4] = colors[132].
                        ushort[] colors = _db.GetMapColors(
                            WorldChunkCache.MakeChunkKey(cx, cz));
                        int rowBase = py0 * texSize + px0;
                        // Chunks without colors are written transparent, which clears any color
                        // left by an earlier build.
                        if (colors == null)
                        {
                            for (int j = 0; j < box; j++)
                            {
                                int row = rowBase + j * texSize;
                                for (int i = 0; i < box; i++)
                                    outPx[row + i] = transparent;
                            }
                            continue;
                        }
                        for (int j = 0; j < box; j++)
                        {
                            int jy = j * blocksPerPx * 16;
                            int row = rowBase + j * texSize;
                            for (int i = 0; i < box; i++)
                            {
                                int jx = i * blocksPerPx;
                                Color32 color = Utils.FromColor5To32(
                                    colors[jy + jx]
                                );
                                // Alpha is forced opaque so that only chunks without colors read
                                // as transparent.
                                color.a = 255;
                                outPx[row + i] = color;
                            }
                        }
                    }
                }
            }

            /// <summary>Subsample the game's static world map texture every
            /// blocksPerPx blocks; blocks outside its rect or with zero
            /// alpha stay transparent.</summary>
            private void BuildFromStaticMap(XUiC_MapArea _area)
            {
                var staticPx = _area.staticWorldTexture;
                int staticWidth = _area.staticWorldWidth;
                int staticLeft = _area.staticMapLeft;
                int staticRight = _area.staticMapRight;
                int staticBottom = _area.staticMapBottom;
                int staticTop = _area.staticMapTop;
                var outPx = pixels;
                var transparent = new Color32(0, 0, 0, 0);

                for (int jy = 0; jy < regionH; jy++)
                {
                    // Only the region inside the margin is written. Margin pixels keep the
                    // transparent values from allocation.
                    int bz = originZ + (MarginPx + jy) * blocksPerPx;
                    int row = (MarginPx + jy) * texSize + MarginPx;
                    // Both ends of the static map's rect are inclusive.
                    if (bz < staticBottom || bz > staticTop)
                    {
                        for (int ix = 0; ix < regionW; ix++)
                            outPx[row + ix] = transparent;
                        continue;
                    }
                    int staticRow = (bz - staticBottom) * staticWidth;
                    for (int ix = 0; ix < regionW; ix++)
                    {
                        int bx = originX + (MarginPx + ix) * blocksPerPx;
                        if (bx < staticLeft || bx > staticRight)
                        {
                            outPx[row + ix] = transparent;
                            continue;
                        }
                        Color32 color = staticPx[staticRow + bx - staticLeft];
                        outPx[row + ix] = color.a > 0
                            ? new Color32(color.r, color.g, color.b, 255)
                            : transparent;
                    }
                }
            }
        }
    }
}
