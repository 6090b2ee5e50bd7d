using Aoiti;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    static class TestRun
    {
        /// <summary>Keeps the tests' preferences and saves out of the user's folder.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseATemporaryDataFolder() =>
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-tests-" + System.Environment.ProcessId));

        /// <summary>Scene 1 with the world that the scene holds (as the tutorial starts it, without a new map), loaded on a fresh engine.</summary>
        internal static void LoadTheScenesWorld(int seed)
        {
            Engine.Reset();
            GameHost.Host.Boot(seed);
            NewGameSetup.START_NEW_GAME = false;
            UnityEngine.SceneManagement.SceneManager.LoadSceneNow(GameHost.Scenes.GameIndex);
            Engine.Frames(2);
        }
    }

    /// <summary>The two library pieces: LookupTable's floor lookup and goPool's reuse.</summary>
    public class LibraryTests
    {
        [Fact]
        public void LookupTableReturnsTheValueOfTheGreatestKeyNotAboveTheAskedKey()
        {
            var table = new LookupTable<int, string> { { 0, "none" }, { 10, "low" }, { 50, "high" } };

            Assert.Equal("none", table[0]);
            Assert.Equal("none", table[9]);
            Assert.Equal("low", table[10]);
            Assert.Equal("low", table[49]);
            Assert.Equal("high", table[1000]);
            Assert.Null(table[-1]);
        }

        [Fact]
        public void GoPoolHandsBackReleasedObjectsInsteadOfCloningNewOnes()
        {
            Engine.Reset();
            var prefab = new GameObject("floater").AddComponent<SpriteRenderer>();
            var pool = new goPool<SpriteRenderer>(prefab.gameObject, 1);

            var first = pool.Get();
            var second = pool.Get();
            pool.Release(first);
            var third = pool.Get();

            Assert.Same(first, third);
            Assert.NotSame(first, second);
            Assert.Equal(0, pool.CountInactive);
            Assert.Equal(3, Object.FindObjectsOfType<SpriteRenderer>(true).Length);
        }
    }
}
