/*
 * Unit tests for the core library. Each fact calls static helpers or plain models with fixed
 * inputs and checks their outputs, and no state is shared between facts. The facts cover choosing
 * a live stream profile, naming export files, rewriting playback queries, parsing device time and
 * finding local day bounds, role and per-device access, one-time codes, timeline bucketing, and
 * the device model's JSON round trip.
 */
using IxveLia.CCTV.Core.Live;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Core.Naming;
using IxveLia.CCTV.Core.Playback;
using IxveLia.CCTV.Core.Security;
using IxveLia.CCTV.Core.Time;
using IxveLia.CCTV.Recording;

namespace IxveLia.Tests;

public class CoreTests
{
    [Fact]
    public void LiveViewPolicy_ForcesSubInGridsAndMainInFullscreen()
    {
        var camera = new CameraChannel();
        // The first argument is the tile count. With the third flag set, one tile gets Main and
        // four tiles get Sub. With both flags off, even a single tile stays on Sub.
        Assert.Equal(StreamProfile.Sub, LiveViewPolicy.ProfileForGrid(4, camera, true, false));
        Assert.Equal(StreamProfile.Main, LiveViewPolicy.ProfileForGrid(1, camera, true, false));
        Assert.Equal(StreamProfile.Sub, LiveViewPolicy.ProfileForGrid(1, camera, false, false));
        // The fourth flag forces Main even in a 16-tile grid.
        Assert.Equal(StreamProfile.Main, LiveViewPolicy.ProfileForGrid(16, camera, false, true));
        // A camera with HasSubStream false gets Main with both flags off, because it has no sub
        // stream to fall back to.
        Assert.Equal(StreamProfile.Main, LiveViewPolicy.ProfileForGrid(16, new CameraChannel { HasSubStream = false }, false, false));
        // Only the layout prefix of the description is pinned, so the rest of the text can change
        // without breaking this.
        Assert.StartsWith("Układ 9:", LiveViewPolicy.Describe(9, 3));
    }

    [Fact]
    public void ExportFileName_SanitizesAndFallsBack()
    {
        // The start is converted to local time so that the expected name, built from the same
        // value, matches on any machine time zone.
        var start = new DateTimeOffset(2024, 1, 31, 10, 0, 0, TimeSpan.Zero).ToLocalTime();
        var name = ExportFileName.Build("Front Gate", "Cam/1", start, start.AddMinutes(5));
        // The space is dropped from the first part and the slash becomes an underscore. The date
        // and both times follow, with dashes in place of colons.
        Assert.Equal($"FrontGate_Cam_1_{start:yyyy-MM-dd}_{start:HH-mm-ss}_{start.AddMinutes(5):HH-mm-ss}.mp4", name);
        // Input made only of whitespace falls back to the fixed default name.
        Assert.Equal("kamera", ExportFileName.Sanitize("   "));
    }

    [Fact]
    public void PlaybackUri_ReplacesWindowAndKeepsEmbeddedCredentials()
    {
        var start = new DateTimeOffset(2024, 1, 31, 23, 59, 59, TimeSpan.Zero);
        // Starting one second before midnight UTC and running one hour, the end moves to the next
        // day. This checks that both bounds are written separately in compact UTC form.
        var uri = PlaybackUri.WithWindow("rtsp://nvr/Streaming/tracks/101?StartTime=x&name=a", start, start.AddHours(1), "admin", "p@ss");
        Assert.Contains("StartTime=20240131T235959Z", uri.Query);
        Assert.Contains("endtime=20240201T005959Z", uri.Query);
        // The old StartTime value is replaced, not kept alongside the new one.
        Assert.DoesNotContain("=x", uri.Query);
        // The '@' in the password is percent-encoded in the user info, so it cannot be read as the
        // host separator.
        Assert.Equal("admin:p%40ss", uri.UserInfo);
        // User info already in the URI wins over the supplied credentials.
        Assert.Equal("u:v", PlaybackUri.WithWindow("rtsp://u:v@nvr/x", start, start, "a", "b").UserInfo);
        // Query keys that differ only in case are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => PlaybackUri.WithWindow("rtsp://nvr/x?a=1&A=2", start, start, "a", "b"));
    }

    [Fact]
    public void HikvisionTime_ParsesBothFormsAndRoundTrips()
    {
        // Surrounding spaces are trimmed and the +01:00 offset is converted: 10:00+01:00 becomes
        // 09:00 UTC, with Offset zero.
        var t = HikvisionTime.ParseDeviceTime(" 2024-01-31T10:00:00+01:00 ");
        Assert.Equal(new DateTimeOffset(2024, 1, 31, 9, 0, 0, TimeSpan.Zero), t);
        Assert.Equal(TimeSpan.Zero, t.Offset);
        // Compact UTC output parses back to the same instant.
        Assert.Equal(t, HikvisionTime.ParseDeviceTime(HikvisionTime.ToCompactUtc(t)));
        Assert.Equal("2024-01-31T09:00:00Z", HikvisionTime.ToIsoUtc(t));
        Assert.Throws<FormatException>(() => HikvisionTime.ParseDeviceTime("yesterday"));
        // Text with no date shape throws FormatException, while a well-shaped value with month 13
        // throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => HikvisionTime.ParseDeviceTime("20241301T000000Z"));
        // A fixed +2 zone has no daylight saving, so a day there lasts exactly 24 hours.
        var tz = TimeZoneInfo.CreateCustomTimeZone("x", TimeSpan.FromHours(2), "x", "x");
        var day = new DateTime(2024, 5, 1);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.FromHours(2)), HikvisionTime.StartOfLocalDay(day, tz));
        Assert.Equal(HikvisionTime.StartOfLocalDay(day, tz).AddDays(1).AddTicks(-1), HikvisionTime.EndOfLocalDay(day, tz));
        var warsaw = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");   // 31 March 2024 has 23 hours there
        // On this 23-hour day the end is next midnight at the summer offset minus one tick. Adding
        // 24 hours to the +1 start would land one hour late.
        Assert.Equal(new DateTimeOffset(2024, 4, 1, 0, 0, 0, TimeSpan.FromHours(2)).AddTicks(-1), HikvisionTime.EndOfLocalDay(new DateTime(2024, 3, 31), warsaw));
    }

    [Fact]
    public void DeviceAccessAndPermissions_FollowRoleAndLists()
    {
        var device = new NvrDevice();
        var op = new AppUser { Role = UserRole.Operator };
        var admin = new AppUser { Role = UserRole.Administrator };
        // A new device with an empty allow list refuses an operator until the operator's Id is
        // added.
        Assert.False(DeviceAccess.Allows(op, device));
        device.AllowedUserIds.Add(op.Id);
        Assert.True(DeviceAccess.Allows(op, device));
        // An enabled administrator is allowed without being on the list. A disabled one is
        // refused, and a null user is refused even with AllUsersAccess.
        Assert.True(DeviceAccess.Allows(admin, new NvrDevice()));
        Assert.False(DeviceAccess.Allows(new AppUser { Role = UserRole.Administrator, IsEnabled = false }, device));
        Assert.False(DeviceAccess.Allows(null, new NvrDevice { AllUsersAccess = true }));
        Assert.True(DeviceAccess.Allows(op, new NvrDevice { AllUsersAccess = true }));
        Assert.True(Permissions.CanLiveView(UserRole.Operator));
        // Of the five checks, an operator passes only live view.
        Assert.False(Permissions.CanArchive(UserRole.Operator) || Permissions.CanExport(UserRole.Operator) || Permissions.CanConfigure(UserRole.Operator) || Permissions.CanManageUsers(UserRole.Operator));
        Assert.True(Permissions.CanManageUsers(UserRole.Administrator));
    }

    [Fact]
    public void OneTimeCode_MatchesOnlyItsUserWithinLifetime()
    {
        var user = Guid.NewGuid();
        var code = OneTimeCode.Generate();
        // Codes are exactly six digits.
        Assert.Matches("^[0-9]{6}$", code);
        var hash = OneTimeCode.Hash(code, user);
        var until = DateTimeOffset.UtcNow.AddMinutes(1);
        // Surrounding spaces are trimmed before matching. The hash is bound to the user id, so the
        // same code fails for another user.
        Assert.True(OneTimeCode.Matches(" " + code + " ", user, hash, until));
        Assert.False(OneTimeCode.Matches(code, Guid.NewGuid(), hash, until));
        // An expiry already in the past, a null hash and an extra digit all fail.
        Assert.False(OneTimeCode.Matches(code, user, hash, DateTimeOffset.UtcNow.AddSeconds(-1)));
        Assert.False(OneTimeCode.Matches(code, user, null, until));
        Assert.False(OneTimeCode.Matches(code + "0", user, hash, until));
    }

    [Fact]
    public void RecordingTimeline_MarksBucketsAndFindsSegments()
    {
        var day = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var a = new RecordingSegment { StartUtc = day.AddMinutes(10), EndUtc = day.AddMinutes(30) };
        var b = new RecordingSegment { StartUtc = day.AddHours(2), EndUtc = day.AddHours(3) };
        // Fifteen-minute buckets over 24 hours give 96 buckets.
        var buckets = RecordingTimeline.BuildDay([a, b], day, TimeSpan.FromMinutes(15));
        Assert.Equal(96, buckets.Count);
        // Segment a (10 to 30 minutes) marks buckets 0 and 1 but not bucket 2, which starts at 30
        // minutes, so a segment's end does not mark the bucket it touches.
        Assert.Equal([true, true, false], buckets.Take(3).Select(x => x.HasRecording));
        // Bucket 8 starts at 2 hours and is covered by b. Bucket 12 starts at b's end, 3 hours,
        // and stays empty.
        Assert.True(buckets[8].HasRecording);
        Assert.False(buckets[12].HasRecording);
        // Lookup exactly at a's end still returns a.
        Assert.Same(a, RecordingTimeline.FindAt([a, b], day.AddMinutes(30)));
        // A time in the gap between segments returns the following segment, b. A time after every
        // segment returns null.
        Assert.Same(b, RecordingTimeline.FindAt([a, b], day.AddHours(1)));
        Assert.Null(RecordingTimeline.FindAt([a, b], day.AddHours(4)));
    }

    [Fact]
    public void NvrDevice_RoundTripsThroughJson()
    {
        // DisplayName is empty here, so ToString below falls back to Host.
        var device = new NvrDevice { DisplayName = "", Host = "10.0.0.9", TransportKind = NvrTransportKind.Tcp8000, Cameras = [new CameraChannel { ChannelNumber = 3 }], AllowedUserIds = [Guid.NewGuid()] };
        var copy = System.Text.Json.JsonSerializer.Deserialize<NvrDevice>(System.Text.Json.JsonSerializer.Serialize(device))!;
        Assert.Equal(device.AllowedUserIds, copy.AllowedUserIds);
        Assert.Equal(3, copy.Cameras.Single().ChannelNumber);
        Assert.Equal(NvrTransportKind.Tcp8000, copy.TransportKind);
        Assert.Equal("10.0.0.9", copy.ToString());
    }
}
