/*
 * Wraps the native Hikvision network SDK behind one shared instance. Initialization runs under a
 * lock, logins are cached per host, SDK port and user, and each login fills the device object with
 * serial, model, channels and capabilities. The returned user id is then passed to live view,
 * time-based playback, recording search and download. Each of these turns a negative native handle
 * into an InvalidOperationException carrying the SDK's last error. Callers log in first and stop
 * each live or playback handle they start.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IxveLia.CCTV.Core.Models;

using System.Collections.Generic;

namespace IxveLia.CCTV.Hikvision.Sdk;

/// <summary>Wspólna instancja SDK — setup + single logins per (IP, user) + kanały B1.</summary>
public sealed class SdkEngine
{
    /// <summary>
    /// Process-wide singleton, so the init state and the login cache are shared by every caller.
    /// </summary>
    public static SdkEngine Instance { get; } = new();

    private readonly object _initGate = new();
    private readonly ConcurrentDictionary<string, (int UserId, NetDvrDeviceInfoV30 Info)> _logins = new();
    /// <summary>
    /// Set only inside Ensure under _initGate and never reset to false once it is true.
    /// </summary>
    private bool _inited;
    public string? LoadError { get; private set; }

    /// <summary>
    /// Reading this property triggers initialization if it has not succeeded yet.
    /// </summary>
    public bool Available { get { Ensure(); return _inited; } }

    public void Ensure()
    {
        lock (_initGate)
        {
            if (_inited) return;
            // A failed initialization leaves _inited false, so every later Ensure call tries
            // TryInitialize again and replaces LoadError.
            _inited = HcNetNative.TryInitialize(out var err);
            LoadError = _inited ? null : err;
        }
    }

    public int Login(NvrDevice device, string password)
    {
        Ensure();
        if (!_inited) throw new InvalidOperationException(LoadError ?? "SDK niedostępne");
        // The password is not part of the key. Once a login is cached, later calls for the same
        // host, port and user reuse its handle whatever password they pass.
        var key = $"{device.Host}:{device.SdkPort}:{device.Username}";
        // The cached login keeps the device info it returned, so every device object that shares it
        // is filled below.
        if (!_logins.TryGetValue(key, out var login))
        {
            // sSerialNumber must be a 48-byte array to match the ByValArray size the struct
            // declares for marshalling.
            var info = new NetDvrDeviceInfoV30
            {
                sSerialNumber = new byte[48],
            };
            int userId = HcNetNative.NET_DVR_Login_V30(
                device.Host, (ushort)device.SdkPort, device.Username, password, ref info);
            if (userId < 0)
                throw new InvalidOperationException("Logowanie SDK 8000: " + HcNetNative.LastError());

            // The handle is cached only after a successful login, so a failed login is tried again on
            // the next call. A login that lost a race for the same key is logged out again.
            login = _logins.GetOrAdd(key, (userId, info));
            if (login.UserId != userId) HcNetNative.NET_DVR_Logout(userId);
        }
        var (cachedUserId, cachedInfo) = login;

        // Bytes up to the first zero are hex-encoded, not read as text; for example, bytes 0x41
        // 0x42 0x00 give "4142".
        device.SerialNumber = Convert.ToHexString(
            cachedInfo.sSerialNumber.TakeWhile(b => b != 0).ToArray());
        device.Model = $"Hikvision type {cachedInfo.wDevType}";
        // The channel list is rebuilt from the device info on every call and replaces any list the
        // device already held.
        device.Cameras = BuildChannels(device.Id, cachedInfo);
        device.Status = ConnectionStatus.Online;
        // Marks the device as served through the SDK only: ISAPI and RTSP playback are off, while
        // recording search and download are on.
        device.Capabilities.Isapi = false;
        device.Capabilities.RtspPlayback = false;
        device.Capabilities.RecordingSearch = true;
        device.Capabilities.RecordingDownload = true;
        device.LastError = null;
        return cachedUserId;
    }

    /// <summary>
    /// Analog channels start at byStartChan, raised to at least 1. IP channels start at
    /// byStartDChan, or at the analog start when that is 0, and numbers already taken are skipped.
    /// For example, start 1 with 4 analog and 8 IP channels at 33 gives 1–4 and 33–40; the same
    /// with byStartDChan 0 gives 1–8. When nothing is reported, channels 1–16 are used.
    /// </summary>
    private static List<CameraChannel> BuildChannels(Guid deviceId, NetDvrDeviceInfoV30 info)
    {
        // Kanały analogowe od byStartChan, potem cyfrowe (IP).
        var list = new List<CameraChannel>();
        int startAnalog = Math.Max(info.byStartChan, (byte)1);
        int analogCount = info.byChanNum;
        for (int i = 0; i < analogCount; i++)
        {
            int b1 = startAnalog + i;
            list.Add(Make(deviceId, b1));
        }

        // Cyfrowe (IP) — od byStartDChan
        int ip = info.byIPChanNum + (info.byHighDChanNum << 8);
        int ipStart = info.byStartDChan == 0 ? startAnalog : info.byStartDChan;
        for (int i = 0; i < ip; i++)
        {
            int b1 = ipStart + i;
            if (list.All(c => c.ChannelNumber != b1))
                list.Add(Make(deviceId, b1));
        }
        if (list.Count == 0)
            for (int i = 1; i <= 16; i++) list.Add(Make(deviceId, i));
        return list.OrderBy(c => c.ChannelNumber).ToList();
    }

    /// <summary>
    /// Every channel uses its number for the name suffix and for the main, sub and recording ids,
    /// and is marked online with a substream whatever the device reports.
    /// </summary>
    private static CameraChannel Make(Guid deviceId, int ch) => new()
    {
        DeviceId = deviceId,
        ChannelNumber = ch,
        Name = $"D{ch}",
        MainStreamId = ch,
        SubStreamId = ch,
        RecordingTrackId = ch,
        HasSubStream = true,
        Online = true,
    };

    // ── Live (RealPlay V40) ──────────────────────────────────────────────────
    public int StartLive(int userId, int channel, bool sub, nint hwnd)
    {
        // The channel goes to the SDK unchanged, and sub selects stream type 1, otherwise 0. The
        // reserved arrays are sized to the SizeConst the struct declares.
        var preview = new NetDvrPreviewInfo
        {
            lChannel = channel,
            dwStreamType = (uint)(sub ? 1 : 0),
            dwLinkMode = 0,
            hPlayWnd = hwnd,
            bBlocked = 1,
            byStreamID = new byte[32],
            byRes = new byte[215],
            dwDisplayBufNum = 1,
        };
        int h = HcNetNative.NET_DVR_RealPlay_V40(userId, ref preview, nint.Zero, nint.Zero);
        if (h < 0)
            throw new InvalidOperationException("RealPlay 8000: " + HcNetNative.LastError());
        return h;
    }

    public void StopLive(int handle)
    {
        // Negative handles are skipped without calling the SDK.
        if (handle >= 0) HcNetNative.NET_DVR_StopRealPlay(handle);
    }

    // ── Playback (PlayBackByTime) ────────────────────────────────────────────
    public int StartPlayback(int userId, int channel, DateTimeOffset start, DateTimeOffset end, nint hwnd)
    {
        var t0 = NetDvrTime.From(start);
        var t1 = NetDvrTime.From(end);
        int h = HcNetNative.NET_DVR_PlayBackByTime(userId, channel, ref t0, ref t1, hwnd);
        if (h < 0)
            throw new InvalidOperationException("PlayBack 8000: " + HcNetNative.LastError());
        uint outValue = 0;
        // Sends control code 1 to the new handle before returning it; the result of that call is
        // not checked.
        HcNetNative.NET_DVR_PlayBackControl(h, 1, 0, ref outValue);
        return h;
    }

    public void StopPlayback(int handle)
    {
        if (handle >= 0) HcNetNative.NET_DVR_StopPlayBack(handle);
    }

    public void PlaybackCommand(int handle, uint code)
    {
        uint outValue = 0;
        // Passes any code straight through with input 0 and discards both the result and outValue.
        HcNetNative.NET_DVR_PlayBackControl(handle, code, 0, ref outValue);
    }

    // ── Recording search ────────────────────────────────────────────────────
    public IReadOnlyList<RecordingSegment> FindFiles(int userId, int channel, DateTimeOffset start, DateTimeOffset end)
    {
        var t0 = NetDvrTime.From(start);
        var t1 = NetDvrTime.From(end);
        const uint allFiles = 0xff;
        int find = HcNetNative.NET_DVR_FindFile(userId, channel, allFiles, ref t0, ref t1);
        if (find < 0)
            throw new InvalidOperationException("FindFile 8000: " + HcNetNative.LastError());

        var list = new List<RecordingSegment>();
        try
        {
            for (; ; )
            {
                // A fresh struct is used per call, with byRes sized to its declared two bytes.
                var data = new NetDvrFindData { byRes = new byte[2] };
                int code = HcNetNative.NET_DVR_FindNextFile(find, ref data);
                // A result of 1002 waits 30 ms and asks again, 1000 yields one file, and any other
                // result ends the loop, keeping the files found so far.
                if (code == 1002)
                {
                    Thread.Sleep(30);
                    continue;
                }
                if (code != 1000)
                    break;

                // Start and end are converted to UTC. PlaybackUri carries the channel and both
                // times as URI-escaped round-trip ("o") strings.
                list.Add(new RecordingSegment
                {
                    TrackId = channel.ToString(),
                    StartUtc = data.struStartTime.ToLocal().ToUniversalTime(),
                    EndUtc = data.struStopTime.ToLocal().ToUniversalTime(),
                    PlaybackUri = $"sdk://{channel}?start={Uri.EscapeDataString(data.struStartTime.ToLocal().ToUniversalTime().ToString("o"))}&end={Uri.EscapeDataString(data.struStopTime.ToLocal().ToUniversalTime().ToString("o"))}",
                    SizeBytes = data.dwFileSize,
                    ContentType = "video",
                });
            }
        }
        finally
        {
            // Runs even if building a segment throws, so the search handle is released after every
            // successful FindFile.
            HcNetNative.NET_DVR_FindClose(find);
        }

        return list;
    }

    // ── Download (GetFileByTime) ─────────────────────────────────────────────
    public async Task DownloadByTimeAsync(
        int userId, int channel, DateTimeOffset start, DateTimeOffset end,
        Stream dest, IProgress<long>? progress, CancellationToken ct)
    {
        // A uniquely named file in an EvteVik folder under the temp directory receives the SDK
        // download, and the folder is created if it is missing.
        string temp = Path.Combine(Path.GetTempPath(), "EvteVik", $"sdk_{Guid.NewGuid():N}.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(temp)!);

        var t0 = NetDvrTime.From(start);
        var t1 = NetDvrTime.From(end);
        int handle = HcNetNative.NET_DVR_GetFileByTime(userId, channel, ref t0, ref t1, temp);
        if (handle < 0)
            throw new InvalidOperationException("GetFileByTime 8000: " + HcNetNative.LastError());

        try
        {
            try
            {
                uint outValue = 0;
                // Sends control code 1 to the download handle before polling starts.
                HcNetNative.NET_DVR_PlayBackControl(handle, 1, 0, ref outValue);
                // poll do 100 %
                while (!ct.IsCancellationRequested)
                {
                    uint pos = 0;
                    // Code 13 reads progress as a percentage; the loop ends at 100, when cancellation
                    // is requested, or with an error when the SDK cannot read the progress.
                    if (!HcNetNative.NET_DVR_PlayBackControl(handle, 13, 0, ref pos))
                        throw new InvalidOperationException("GetFileByTime 8000: " + HcNetNative.LastError());
                    // The value reported is the percentage read with code 13, not a byte count.
                    progress?.Report(pos);
                    if (pos >= 100) break;
                    // Cancellation during the delay throws OperationCanceledException.
                    // Cancellation seen at the loop check leaves the loop without an exception,
                    // and the copy below then receives the same token.
                    await Task.Delay(200, ct);
                }
            }
            finally
            {
                // Stops the transfer before the file is opened for reading, whether polling ended
                // normally, by cancellation or by an error.
                HcNetNative.NET_DVR_StopPlayBack(handle);
            }

            // The whole temp file is written to dest at its current position, and dest is left
            // open.
            await using (var fs = File.OpenRead(temp))
                await fs.CopyToAsync(dest, ct);
        }
        finally
        {
            // The temp file is deleted on every path, including cancellation and a failed copy; if it
            // cannot be deleted, it stays in place and no error is raised.
            try { File.Delete(temp); } catch { /* ignore */ }
        }
    }
}
