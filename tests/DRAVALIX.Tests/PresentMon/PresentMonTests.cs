/*
 * Exercises the PresentMon session, the manager and the two frame queries using frame times in
 * milliseconds, one per line, in a temporary file named by PRESENTMON_STANDIN_FRAMES. A query has
 * to be registered on an open session, and a process id has to be tracked before it yields frames;
 * Dispose restores the variable and deletes the file.
 */
using System.Globalization;
using DRAVALIX.PresentMon;
using Xunit;

namespace DRAVALIX.Tests.PresentMon;

public sealed class PresentMonTests : IDisposable
{
    private const string FramesVariable = "PRESENTMON_STANDIN_FRAMES";
    private const uint Pid = 4242;

    private readonly string? _previousFrames = Environment.GetEnvironmentVariable(FramesVariable);
    private readonly string _framesFile = Path.GetTempFileName();

    public void Dispose()
    {
        SetFrames(_previousFrames);
        File.Delete(_framesFile);
    }

    private static void SetFrames(string? path) => NativeEnvironment.Set(FramesVariable, path);

    private PresentMonSession Open(params double[] frameTimes)
    {
        // Invariant culture writes the decimal point whatever culture the host uses.
        File.WriteAllLines(_framesFile, frameTimes.Select(t => t.ToString(CultureInfo.InvariantCulture)));
        SetFrames(_framesFile);
        var session = new PresentMonSession();
        session.Open();
        return session;
    }

    [Fact]
    public void Manager_OpensTheSessionThatTracksProcessesOnlyWhileOpen()
    {
        // One 10 ms frame gives 1000 / 10 = 100 fps.
        File.WriteAllText(_framesFile, "10");
        SetFrames(_framesFile);
        using var manager = new PresentMonManager();
        manager.Start();
        var session = manager.Session;
        using var query = new PresentMonFrameQuery(session);
        query.Register();

        session.StartTracking(Pid);
        Assert.Equal(100.0, query.PollFps(Pid).fps);

        session.StopTracking(Pid);
        Assert.Null(query.PollFps(Pid).fps);
        session.StopTracking(Pid); // no longer tracked: passes

        query.Dispose();
        manager.Stop();
        // After Stop, StopTracking on the closed session still passes, while StartTracking throws.
        Assert.False(manager.IsRunning || session.IsOpen);
        session.StopTracking(Pid);
        Assert.Throws<InvalidOperationException>(() => session.StartTracking(Pid));
    }

    [Fact]
    public void Open_FailsWithoutPresentMon()
    {
        SetFrames(null);
        var session = new PresentMonSession();

        // With the variable unset, Open fails with a message starting with the asserted prefix and
        // the session stays closed.
        var error = Assert.Throws<InvalidOperationException>(session.Open);

        Assert.StartsWith("PresentMon OpenSession error", error.Message);
        Assert.False(session.IsOpen);
    }

    [Fact]
    public void PollFps_GivesAverageAndOnePercentLowOfTheLastSecond()
    {
        // The 40 ms frames fall out of the one-second window: 95 x 10 ms + 50 ms = 96 frames in 1 s.
        using var session = Open([.. Enumerable.Repeat(40.0, 20), .. Enumerable.Repeat(10.0, 95), 50]);
        using var query = new PresentMonFrameQuery(session);
        query.Register();
        session.StartTracking(Pid);

        // The 1 % low is 20 fps: sorted, index ceil(96 × 0.99) - 1 = 95 is the single 50 ms frame,
        // and 1000 / 50 = 20. An untracked id gives nulls.
        Assert.Equal((96.0, 20.0), query.PollFps(Pid));
        Assert.Equal((null, null), query.PollFps(Pid + 1));
    }

    [Fact]
    public void PollFps_ThrowsWhenNotRegistered()
    {
        using var session = Open(10);
        var query = new PresentMonFrameQuery(session);

        // PollFps throws both before Register and after Dispose.
        Assert.Throws<InvalidOperationException>(() => query.PollFps(Pid));
        query.Register();
        query.Dispose();
        Assert.Throws<InvalidOperationException>(() => query.PollFps(Pid));
    }

    [Fact]
    public void ConsumeFrameTimes_HandsOutEachValidFrameOnceAtMost1024Frames()
    {
        // 4 invalid frames, then 1088 x 10 ms and 12 x 20 ms: 1104 frames, 1100 valid, in 11120 ms.
        using var session = Open(
            [double.NaN, 0, -5, double.PositiveInfinity, .. Enumerable.Repeat(10.0, 1088), .. Enumerable.Repeat(20.0, 12)]);
        using var query = new PresentMonLowFpsQuery(session);
        query.Register();
        session.StartTracking(Pid);

        // The first call takes 1024 frames, of which the 4 invalid ones are dropped, leaving 1020;
        // the second takes the remaining 80, and a third finds none.
        var first = query.ConsumeFrameTimes(Pid);
        var rest = query.ConsumeFrameTimes(Pid);

        Assert.Equal(1020, first.Count);
        Assert.Equal(80, rest.Count);
        Assert.Empty(query.ConsumeFrameTimes(Pid));
        double[] all = [.. first, .. rest];
        // The result is compared to nine decimal places, since 110000 / 1112 is not exact.
        Assert.Equal(1100 * 1000.0 / 11120, PresentMonLowFpsQuery.CalculateAverageFps(all)!.Value, 9);
        // Sorted, index ceil(1100 * 0.99) - 1 = 1088 is the first 20 ms frame.
        Assert.Equal(50.0, PresentMonLowFpsQuery.CalculateOnePercentLow(all));
    }

    [Theory]
    [InlineData(100, 0, 50.0)]
    [InlineData(99, 0, null)]
    [InlineData(99, 1, null)]  // 100 frame times, but only 99 valid ones
    public void CalculateOnePercentLow_NeedsHundredValidFrameTimes(int valid, int invalid, double? expected)
    {
        // Sorted, index ceil(100 * 0.99) - 1 = 98 is the first of the two 20 ms frames.
        double[] frameTimes = [.. Enumerable.Repeat(double.NaN, invalid), .. Enumerable.Repeat(10.0, valid - 2), 20, 20];

        // The 1 % low is 1000 / 20 = 50; with only 99 valid frame times the result is null, even
        // when a NaN makes the array 100 long.
        Assert.Equal(expected, PresentMonLowFpsQuery.CalculateOnePercentLow(frameTimes));
    }

    [Theory]
    [InlineData(50.0, 10.0, 30.0)]
    [InlineData(50.0, 10.0, double.NaN, 0.0, -1.0, double.PositiveInfinity, 30.0)]
    [InlineData(null, double.NaN, 0.0)]
    [InlineData(null)]
    public void CalculateAverageFps_IsValidFramesOverTheirTime(double? expected, params double[] frameTimes)
    {
        // Of 10 and 30 ms, two frames in 40 ms give 2 × 1000 / 40 = 50 fps; NaN, zero, negative
        // and infinite times are skipped, and no valid frame gives null.
        Assert.Equal(expected, PresentMonLowFpsQuery.CalculateAverageFps(frameTimes));
    }
}
