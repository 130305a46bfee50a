using SecureSync.Core;
using Xunit;

namespace SecureSync.Tests;

public class SyncVersionTests
{
    [Fact]
    public void NextSortsAfterItsVersionWhileTheClockTicks()
    {
        // Versions stamped at the current millisecond; over a second, the clock ticks during many Next calls.
        var failures = 0;
        for (var end = Wire.Milliseconds + 1000; Wire.Milliseconds < end;)
        {
            var version = new SyncVersion(Wire.Milliseconds, 5, "a");
            if (version.Next("a").CompareTo(version) <= 0) failures++;
        }
        Assert.Equal(0, failures);
    }
}
