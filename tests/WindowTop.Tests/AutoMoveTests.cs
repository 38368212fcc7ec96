/*
 * Tests the auto-move code, mostly by reflection on its private members. Box and Area supply fixed
 * monitor, preference and position data, so no real window is needed. Each test starts from fresh
 * temporary settings and cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.Managers.AutoMoveManager.Common.Types;
using WindowTop.Managers.AutoMoveManager.GraphicsCaptureImpl;
using WindowTop.Managers.AutoMoveManager.UIAutomationImpl;
using WindowTop.UI.Features.AutoMove;
using Xunit;
using static WindowTop.Settings.FeaturesType.AnchorFeatureType;

namespace WindowTop.Tests
{
    /// <summary>
    /// The auto-move rules that run without a window (positions on plain rectangles of a 1920x1040 work area),
    /// the engine chosen by the setting, the stop of its positioning thread, and the shrunk processes kept in the cache.
    /// </summary>
    [Collection("Settings")]
    public class AutoMoveTests
    {
        public AutoMoveTests()
        {
            StandIns.UseTempSettings();
        }

        /// <summary>
        /// The element is 100x50 at (x, 500), and the content spans contentX to
        /// contentX+contentXSize across y 480 to 580. Right places the element one pixel past the
        /// content: 450+200+1 = 651. Left ends it one pixel before the content: 450-100-1 = 349. At
        /// 1750, a place on the right would start at 1901 and end at 2001, past the 1920 work area,
        /// so the element goes left to 1700-100-1 = 1599. With Any and content from 480 to 780, it
        /// moves above instead: 480-50-1 = 429.
        /// </summary>
        [Theory]
        [InlineData(PreferredLocation.Right, 500, 450, 200, 651, 500)]
        [InlineData(PreferredLocation.Left, 500, 450, 200, 349, 500)]
        [InlineData(PreferredLocation.Right, 1750, 1700, 200, 1599, 500)]
        [InlineData(PreferredLocation.Any, 500, 480, 300, 500, 429)]
        public void ElementCoveringContent_MovesBesideItOnThePreferredSideThatFits(PreferredLocation preferred, int x, int contentX, int contentXSize, int expectedX, int expectedY)
        {
            var element = new MovingElement(new Box(preferred), new Area(x, 500, 100, 50), IntPtr.Zero, x, 500);
            var content = new HwndScreenElement(new IntPtr(1)) { X = contentX, Y = 480, XSize = contentXSize, YSize = 100 };

            // The last two entries are out parameters. Invoke writes their values back into this
            // array, where they are read after the call.
            var args = new object[] { element, new List<MovingElement> { element }, new List<IScreenElement> { content, element }, 0, 0 };
            var found = (bool)typeof(AutoMoveManagerUIAutImpl).GetMethod("FindElementAvailablePosition", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

            Assert.True(found);
            Assert.Equal((expectedX, expectedY), ((int)args[3], (int)args[4]));
        }

        [Theory]
        [InlineData(AutoMoveAlgorithmType.IUIABased, typeof(AutoMoveManagerUIAutImpl))]
        [InlineData(AutoMoveAlgorithmType.CaptureBased, typeof(AutoMoveManagerGCImpl))]
        public void AutoMoveEngine_IsTheOneTheSettingNames(AutoMoveAlgorithmType algorithm, Type engine)
        {
            // The manager property is cleared by reflection so LoadAutoMoveManagerIfNeeded must
            // build one from the setting. It is cleared again at the end so later tests do not
            // inherit it.
            var manager = typeof(WindowManager).GetProperty(nameof(WindowManager.AutoMoveManager));
            manager.SetValue(null, null);
            Settings.Values.Features.Anchor.AutoMoveAlgorithm = algorithm;

            WindowManager.LoadAutoMoveManagerIfNeeded();

            Assert.IsType(engine, WindowManager.AutoMoveManager);
            manager.SetValue(null, null);
        }

        [Fact]
        public void AbortPositioningThread_EndsTheRunningLoop()
        {
            var engine = new AutoMoveManagerGCImpl();
            engine.AddMovingElement(new Box(PreferredLocation.None), new Area(0, 0, 100, 50), IntPtr.Zero, 0, 0);
            // The private thread is read after an element is added, so the test waits on the same
            // thread the abort should end.
            var thread = (Thread)typeof(AutoMoveManagerGCImpl).GetField("positioningThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);

            engine.AbortPositioningThread();

            // Join returns false if the thread is still running after five seconds.
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void ShrunkProcesses_AreKeptInTheCacheAcrossALoad()
        {
            // The second add of notepad must not duplicate it, and mspaint is added and then
            // removed.
            Cache.Values.ShrinkFeature.AddProcessIfNotExists("notepad");
            Cache.Values.ShrinkFeature.AddProcessIfNotExists("notepad");
            Cache.Values.ShrinkFeature.AddProcessIfNotExists("mspaint");
            Cache.Values.ShrinkFeature.RemoveProcessIfExists("mspaint");

            // No Save is called, so the file read here holds these changes only if the add and
            // remove methods wrote it themselves.
            var path = (string)typeof(Cache).GetProperty("CacheFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var options = (JsonSerializerOptions)typeof(Cache).GetField("jsonSerializerOptions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var loaded = JsonSerializer.Deserialize<Cache>(File.ReadAllText(path), options);

            Assert.Equal(new[] { "notepad" }, loaded.ShrinkFeature.Processes);
        }

        private class Box : IAutoMoveWindow
        {
            public Box(PreferredLocation preferredLocation)
            {
                PreferredLocation = preferredLocation;
            }

            public IntPtr TargetMonitorHandle => IntPtr.Zero;
            public Win32Native.MONITORINFO TargetMonitorInfoEx { get; } = new Win32Native.MONITORINFO { rcWork = new Win32Native.RECT(0, 0, 1920, 1040) };
            public PreferredLocation PreferredLocation { get; }
            public List<Direction> DirectionPriorities => null;
            public bool MinMoveMode => false;
            public int Priority => 0;
            public void EnsureInitMoveMode() { }
            public void UnInitAutoMove() { }
        }

        /// <summary>
        /// A fixed rectangle whose ensure and resolve methods do nothing. The engine cannot move
        /// it, so results are read from the out values instead.
        /// </summary>
        private class Area : IAutoMovePositionResolver
        {
            public Area(int x, int y, int xSize, int ySize)
            {
                (VirtualX, VirtualY, VirtualXSize, VirtualYSize) = (x, y, xSize, ySize);
            }

            public int VirtualX { get; }
            public int VirtualY { get; }
            public int VirtualXSize { get; }
            public int VirtualYSize { get; }
            public void VirtualEnsurePositionThreadSafe(int x, int y) { }
            public void ResolveVirtualPositionThreadSafe() { }
        }
    }
}
