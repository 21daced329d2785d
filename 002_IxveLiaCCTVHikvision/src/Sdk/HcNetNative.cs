/*
 * Declares the native Hikvision network SDK calls and the startup that loads the library.
 * TryInitialize walks CandidateDirs in order and points the Windows DLL search path at the first
 * directory holding the library whose NET_DVR_Init succeeds. It then applies connection and
 * reconnect settings and records that directory in SdkDirectory. Every other import names the same
 * library, so those calls work once initialisation has found it. LastError joins the SDK's last
 * error code and text into one string, and NetDvrTime converts between .NET times and the SDK's
 * six-field wall-clock struct.
 */
using System.Runtime.InteropServices;

namespace IxveLia.CCTV.Hikvision.Sdk;

/// <summary>
/// Minimalny marshalling HCNetSDK.dll (x64) — WYŁĄCZNIE port 8000.
/// <para>Zero HTTP/WWW/RTSP. SDK musi leżeć w <c>&lt;wyjście&gt;/hiksdk/</c>
/// lub w folderze iVMS-4200 Client.</para>
/// </summary>
internal static class HcNetNative
{
    private const string Dll = "HCNetSDK.dll";

    public const int FileSuccess = 1000;

    /// <summary>
    /// Used only by TryInitialize, which adds a candidate directory to the process DLL search path
    /// before the first SDK call so the library name in Dll can be resolved from there.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string? lpPathName);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_Init();

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_Cleanup();

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_SetConnectTime(uint dwWaitTime, uint dwTryTimes);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_SetReconnect(uint dwInterval, int bEnableRecon);

    /// <summary>
    /// Strings are marshalled as ANSI, the returned int is the user id that later calls take as
    /// lUserID, and the device info struct is filled in by reference.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern int NET_DVR_Login_V30(string sDVRIP, ushort wDVRPort, string sUserName, string sPassword,
        ref NetDvrDeviceInfoV30 lpDeviceInfo);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_Logout(int lUserID);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern uint NET_DVR_GetLastError();

    /// <summary>
    /// Takes the error code by reference and returns a pointer to a native ANSI string, which
    /// LastError reads with Marshal.PtrToStringAnsi.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr NET_DVR_GetErrorMsg(ref int pErrorNo);

    /// <summary>
    /// The callback and its user argument are raw pointers, so this declaration marshals no managed
    /// delegate.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int NET_DVR_RealPlay_V40(int lUserID, ref NetDvrPreviewInfo lpPreviewInfo, IntPtr cb, IntPtr pUser);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_StopRealPlay(int lRealHandle);

    /// <summary>
    /// Control codes sent as dwControlCode to NET_DVR_PlayBackControl.
    /// </summary>
    public const uint PlayStart = 1;
    public const uint PlayPause = 3;
    public const uint PlayRestart = 4;
    public const uint PlayFast = 5;
    public const uint PlaySlow = 6;
    public const uint PlayNormal = 7;
    public const uint PlayGetPos = 13;

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int NET_DVR_PlayBackByTime(int lUserID, int lChannel, ref NetDvrTime lpStartTime,
        ref NetDvrTime lpStopTime, IntPtr hWnd);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_StopPlayBack(int lPlayHandle);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_PlayBackControl(int lPlayHandle, uint dwControlCode, uint dwInValue, ref uint lpOutValue);

    /// <summary>
    /// The save path is marshalled as ANSI, so characters outside the current code page cannot be
    /// passed exactly.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern int NET_DVR_GetFileByTime(int lUserID, int lChannel, ref NetDvrTime lpStartTime,
        ref NetDvrTime lpStopTime, string sSavedFileName);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int NET_DVR_FindFile(int lUserID, int lChannel, uint dwFileType,
        ref NetDvrTime lpStartTime, ref NetDvrTime lpStopTime);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int NET_DVR_FindNextFile(int lFindHandle, ref NetDvrFindData lpFindData);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern bool NET_DVR_FindClose(int lFindHandle);

    /// <summary>
    /// Status values for the file search calls, continuing the run that FileSuccess starts at 1000.
    /// </summary>
    public const int FileNoFind = 1001;
    public const int IsFinding = 1002;
    public const int NoMoreFile = 1003;
    public const int FileException = 1004;

    /// <summary>
    /// Returns false with a message in error instead of throwing.
    /// </summary>
    public static bool TryInitialize(out string? error)
    {
        error = null;
        try
        {
            foreach (var dir in CandidateDirs())
            {
                // Directories without the file are skipped before any native call.
                if (!File.Exists(Path.Combine(dir, Dll))) continue;
                SetDllDirectory(dir);
                // A failed init keeps its error text and moves on to the next directory.
                if (!NET_DVR_Init())
                {
                    error = LastError();
                    continue;
                }
                // Sets a connect wait of 5000 with 3 tries and a reconnect every 10000 with
                // reconnect switched on (1), following the parameter names. Both return values are
                // ignored.
                NET_DVR_SetConnectTime(5000, 3);
                NET_DVR_SetReconnect(10000, 1);
                // Set only on success, so it stays null until some directory has initialised.
                // Diagnostics report it.
                SdkDirectory = dir;
                return true;
            }
            // Reached when no directory succeeded, and this text replaces any init error stored
            // inside the loop.
            error = "Brak HCNetSDK.dll (x64). Skopiuj Device Network SDK do folderu hiksdk obok programu. " +
                    "Wideo idzie tylko portem 8000 — bez WWW.";
            return false;
        }
        catch (Exception ex)
        {
            // Runtime load failures, such as a missing or wrong-architecture DLL, surface as
            // exceptions and become the error text.
            error = ex.Message;
            return false;
        }
    }

    public static string? SdkDirectory { get; private set; }

    /// <summary>
    /// Yielded lazily in priority order, and the first directory that initialises wins.
    /// </summary>
    public static IEnumerable<string> CandidateDirs()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "hiksdk");
        yield return baseDir;
        yield return Path.Combine(baseDir, "lib", "hiksdk");
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(pf, "Hikvision", "Device Network SDK", "lib", "win64");
        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Path.Combine(pfx86, "iVMS-4200 Site", "iVMS-4200 Client", "Client");
    }

    /// <summary>
    /// With a null message pointer, code 7 gives "SDK 7" because the trailing space is trimmed.
    /// </summary>
    public static string LastError()
    {
        int code = (int)NET_DVR_GetLastError();
        var ptr = NET_DVR_GetErrorMsg(ref code);
        var msg = ptr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(ptr);
        return $"SDK {code} {msg}".Trim();
    }
}

/// <summary>
/// Sequential layout keeps the six uint fields in the native order of year, month, day, hour,
/// minute, second.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NetDvrTime
{
    public uint dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond;

    /// <summary>
    /// Converts to the machine's local wall clock and drops the offset and fractions. On a UTC+1
    /// machine, 12:00:30.900 UTC becomes hour 13, minute 0, second 30.
    /// </summary>
    public static NetDvrTime From(DateTimeOffset ts)
    {
        var local = ts.ToLocalTime().DateTime;
        return new NetDvrTime
        {
            dwYear = (uint)local.Year,
            dwMonth = (uint)local.Month,
            dwDay = (uint)local.Day,
            dwHour = (uint)local.Hour,
            dwMinute = (uint)local.Minute,
            dwSecond = (uint)local.Second
        };
    }

    /// <summary>
    /// Rebuilds a Local-kind DateTime, so the offset is the machine's own. A zeroed struct (month
    /// 0) makes the DateTime constructor throw ArgumentOutOfRangeException.
    /// </summary>
    public DateTimeOffset ToLocal() =>
        new(new DateTime((int)dwYear, (int)dwMonth, (int)dwDay, (int)dwHour, (int)dwMinute, (int)dwSecond,
            DateTimeKind.Local));
}
