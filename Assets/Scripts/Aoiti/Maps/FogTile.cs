/*
 * Shows fog cells either as a fixed sprite chosen by position or as a one-shot animation stepped
 * by hand. GetTileData registers a run per cell in a static table and installs a hidden
 * FogTileRunner on the tilemap. Each LateUpdate the runner refreshes cells whose next frame has
 * begun, and the tilemap then calls GetTileData again to draw the frame for the current time. When
 * a run ends the cell is marked completed: a visited cell keeps the final frame, while an
 * unvisited one loses the mark and starts over. Built-in tile animation is turned off, so only
 * this path advances frames.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;

namespace Aoiti.Maps{

    /// <summary>
    /// Fog tile:
    /// - Animated tiles play their animation once, driven by a runner on the tilemap
    /// - Once finished on a visited cell, the last frame stays
    /// - Otherwise a deterministic static sprite is shown
    /// </summary>
    public class FogTile : Tile
    {
        public Sprite[] staticSpriteSet = new Sprite[0];

        public TileAnimation[] tileAnimationSet = new TileAnimation[0];
        /// <summary>
        /// Any value above zero replaces the chosen animation's speed in frames per second; zero or
        /// below keeps the asset's own speed.
        /// </summary>
        public float animationSpeedOverride = -1f; // -1 = use asset speed
        /// <summary>
        /// When false, GetTileData skips all run logic and every cell shows a static sprite.
        /// </summary>
        public bool animated;

        public float shademodifier;


        // ---------- One active run per tile: start what is not running ----------

        [System.NonSerialized] private static readonly Dictionary<Vector3Int, RunRecord> s_runs = new Dictionary<Vector3Int, RunRecord>();
        /// <summary>
        /// Cells whose run has ended. Like the run table above, it is keyed by cell position alone
        /// and shared by every FogTile asset and every tilemap, which is why the runner checks that
        /// a cell still holds the recorded tile.
        /// </summary>
        [System.NonSerialized] private static readonly HashSet<Vector3Int> s_completed = new HashSet<Vector3Int>();
        // Keep track of which tilemaps have a runner attached
        [System.NonSerialized]
        private static readonly HashSet<int> s_runnerInstalled = new HashSet<int>();

        // ---------- Runner per tilemap ----------
        private sealed class FogTileRunner : MonoBehaviour
        {
            private Tilemap _tm;
            private int _id;

            public void Init(Tilemap tm)
            {
                _tm = tm;
                _id = tm.GetInstanceID();
                // Hides the runner from the hierarchy and inspector; it exists only to drive
                // refreshes.
                hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;

            }

            private void LateUpdate()
            {
                if (_tm == null)
                    return;

                // With no active runs there is nothing to schedule.
                if (s_runs.Count == 0)
                    return;

                float now = Time.time;

                // gather due requests (avoid collection modification issues)
                List<Vector3Int> due = null;

                // The first pass only reads the table. It collects a position when the cell no
                // longer holds the recorded animated tile, when the cell has already completed, or
                // when its refresh time has come. Removals and rewrites wait for the second pass.
                foreach (var kv in s_runs)
                {
                    var pos = kv.Key;
                    var run = kv.Value;

                    // only handle tiles that belong to THIS tilemap and are THIS tile instance
                    FogTile t = _tm.GetTile(pos) as FogTile;
                    // A run is stale when this tilemap's cell holds no FogTile, a different
                    // FogTile, or one with animation turned off.
                    if (t == null || t != run.tile || !t.animated)
                    {
                        if (due == null) due = new List<Vector3Int>(8);
                        due.Add(pos);
                        continue;
                    }

                    if (s_completed.Contains(pos))
                    {
                        if (due == null) due = new List<Vector3Int>(8);
                        due.Add(pos);
                        continue;
                    }

                    // Refreshing makes the tilemap call GetTileData for this cell again, which
                    // draws the frame for the current time; the second pass then reschedules the
                    // cell.
                    if (now >= run.nextRefreshAt)
                    {
                        _tm.RefreshTile(pos);

                        if (due == null) due = new List<Vector3Int>(8);
                        due.Add(pos);
                    }
                    
                }

                if (due == null)
                    return;

                for (int i = 0; i < due.Count; i++)
                {
                    var pos = due[i];

                    RunRecord run;
                    if (!s_runs.TryGetValue(pos, out run))
                    {
                        s_completed.Remove(pos);
                        continue;
                    }

                    FogTile t = _tm.GetTile(pos) as FogTile;
                    if (t == null || t != run.tile || !t.animated)
                    {
                        s_runs.Remove(pos);
                        s_completed.Remove(pos);
                        continue;
                    }

                    float fps = t.GetFps(pos);
                    Sprite[] sp = t.GetAnimSprites(pos);
                    // Without sprites, or with a near-zero speed, no frame can advance, so the run
                    // is dropped rather than rescheduled.
                    if (sp == null || sp.Length == 0 || fps <= 0.0001f)
                    {
                        s_runs.Remove(pos);
                        s_completed.Remove(pos);
                        continue;
                    }

                    int lastFrame;
                    int idx = t.GetFrameIndex(pos, now - run.startTime, out lastFrame);

                    // compute completion time in the same timebase the draw uses
                    float finishTime = run.startTime + ((float)(lastFrame + 1) / fps);

                    // Example: 4 sprites at 8 fps give lastFrame 3 and finishTime = start + 4/8,
                    // so the run ends half a second after it began, once the last frame has had
                    // its full interval.
                    if (now >= finishTime)
                    {
                        // finish and refresh to show the final sprite
                        s_completed.Add(pos);
                        s_runs.Remove(pos);

                        // For an unvisited cell this refresh clears the completion mark in
                        // GetTileData and starts a new run from frame 0.
                        _tm.RefreshTile(pos);
                        continue;
                    }

                    // schedule exactly when frame idx+1 begins
                    int nextFrame = Mathf.Min(idx + 1, lastFrame);
                    // Example: start 10.0 at 8 fps with now 10.2 gives idx 1 and next frame 2,
                    // which starts at 10.25, so the next refresh is due at 10.2505. When idx is
                    // already the last frame, its start has passed, so the cell is refreshed on
                    // each following LateUpdate until finishTime.
                    float nextStart = t.GetFrameStartTime(run.startTime, fps, nextFrame);

                    // half a millisecond after the boundary to avoid re-refreshing inside the same frame interval
                    run.nextRefreshAt = nextStart + 0.0005f;
                    run.lastFrame = idx;
                    // RunRecord is a struct, so the changed copy must be written back or the
                    // schedule would not advance.
                    s_runs[pos] = run;
                }
            }
        }

        /// <summary>
        /// Per-cell run state: the tile asset that started it, its start time, the frame index last
        /// scheduled (-1 at creation), and the time of the next refresh.
        /// </summary>
        private struct RunRecord
        {
            public FogTile tile;
            public float startTime;
            public int lastFrame;
            public float nextRefreshAt;
        }

        // ---------- Helpers ----------

        private static int DeterministicIndex(Vector3Int position, int length)
        {
            // An empty set maps to index 0; every caller checks for an empty array before
            // indexing.
            if (length <= 0) return 0;

            // Simple deterministic hash-ish based on x/y
            int h = (Mathf.Abs(position.x * 11 + position.y) ^ Mathf.Abs(position.y)) % length;
            // Example: position (2,3) with length 4 gives |25| xor |3| = 26, and 26 % 4 = 2. A
            // cell always gets the same index, so its sprite and its animation choice stay stable
            // across refreshes.
            if (h < 0) h += length;
            return h;
        }

        /// <summary>
        /// Indexes the same way as GetFps, so the sprites and the speed always come from the same
        /// animation; a null entry yields null sprites.
        /// </summary>
        private Sprite[] GetAnimSprites(Vector3Int position)
        {
            if (tileAnimationSet == null || tileAnimationSet.Length == 0)
                return null;

            int i = DeterministicIndex(position, tileAnimationSet.Length);
            return tileAnimationSet[i]?.sprites;
        }

        private float GetFps(Vector3Int position)
        {
            if (tileAnimationSet == null || tileAnimationSet.Length == 0)
                return 0f;

            int i = DeterministicIndex(position, tileAnimationSet.Length);
            TileAnimation a = tileAnimationSet[i];
            if (a == null)
                return 0f;

            if (animationSpeedOverride > 0f)
                return animationSpeedOverride;

            return a.speed;
        }
        /// <summary>
        /// Maps elapsed time to a frame clamped to the last one, so the animation holds instead of
        /// wrapping. Example: 0.2 s at 8 fps gives 1.6, truncated to frame 1. lastFrameIndex is set
        /// even when the speed is near zero, in which case frame 0 is returned.
        /// </summary>
        int GetFrameIndex(Vector3Int position, float elapsedSeconds, out int lastFrameIndex)
        {
            Sprite[] sprites = GetAnimSprites(position);
            if (sprites == null || sprites.Length == 0)
            {
                lastFrameIndex = 0;
                return 0;
            }

            lastFrameIndex = sprites.Length - 1;

            float fps = GetFps(position);
            if (fps <= 0.0001f)
                return 0;

            // Convert elapsed time to integer frame
            int idx = (int)(elapsedSeconds * fps);
            if (idx < 0) idx = 0;
            if (idx > lastFrameIndex) idx = lastFrameIndex;

            return idx;
        }

        float GetFrameStartTime(float startTime, float fps, int frameIndex)
        {
            // elapsed for frame index = index / fps
            return startTime + (frameIndex / fps);
        }


        /// <summary>
        /// Adds at most one runner per tilemap instance ID and reuses a component already on the
        /// object, so later calls return after a set lookup.
        /// </summary>
        private static void EnsureRunner(Tilemap tm)
        {
            if (tm == null)
                return;

            int id = tm.GetInstanceID();
            if (s_runnerInstalled.Contains(id))
                return;

            var runner = tm.GetComponent<FogTileRunner>();
            if (runner == null)
                runner = tm.gameObject.AddComponent<FogTileRunner>();

            runner.Init(tm);
            s_runnerInstalled.Add(id);
        }

        // ---------- Tile overrides ----------
        public override void RefreshTile(Vector3Int position, ITilemap tilemap)
        {
            // Installing here as well means the runner is present from the first refresh of a
            // cell.
            var tm = tilemap.GetComponent<Tilemap>();
            if (tm != null)
                EnsureRunner(tm);

            base.RefreshTile(position, tilemap);
        }
        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            var tm = tilemap.GetComponent<Tilemap>();
            if (tm != null && Map.main != null)
                EnsureRunner(tm);

            if(tm!=null && Map.main!=null)
            {
                
                var pos = position;
                // Cells the local player has visited may hold the final frame; an unvisited cell
                // loses its completion mark here, so its animation replays instead of freezing.
                bool isperceived = GameManager.main.localPlayer.perceptedMap.visitedMap.Contains(position);

                if (!isperceived) s_completed.Remove(pos);

                if (animated && isperceived && s_completed.Contains(pos))
                {
                    var sp = GetAnimSprites(position);
                    if (sp != null && sp.Length > 0)
                    {
                        tileData.sprite = sp[sp.Length - 1];
                        return;
                    }
                }

                // Animated
                if (animated)
                {
                    RunRecord run;
                    // A run is created only when none is stored for this position, so repeated
                    // draws during a run keep the original start time instead of resetting it.
                    if (!s_runs.TryGetValue(pos, out run))
                    {
                        s_completed.Remove(pos);

                        run = new RunRecord
                        {
                            tile = this,
                            startTime = Time.time,
                            lastFrame = -1,
                            nextRefreshAt = Time.time
                        };
                        s_runs[pos] = run;                    
                    }

                    int lastFrame;
                    // Frame from the time since the run began; the runner refreshes at each frame
                    // boundary, so this is evaluated again for every new frame.
                    int idx = GetFrameIndex(position, Time.time - run.startTime, out lastFrame);
                    var sp = GetAnimSprites(position);
                    if (sp != null && sp.Length > 0)
                    {
                        tileData.sprite = sp[idx];
                        return;
                    }
                }
            }

            // Static
            if (staticSpriteSet != null && staticSpriteSet.Length > 0)
            {
                // The static fallback also covers animated tiles whose chosen animation has no
                // sprites, and any call without a concrete Tilemap or a live map.
                int i = DeterministicIndex(position, staticSpriteSet.Length);
                tileData.sprite = staticSpriteSet[i];
            }
            else
            {
                tileData.sprite = null;
            }
        }

        public override bool GetTileAnimationData(Vector3Int position, ITilemap tilemap, ref TileAnimationData tileAnimationData)
        {
            // Keep overridden to prevent base Tile timing duplicate; we animate manually via refresh.
            return false;
        }
    }
}
