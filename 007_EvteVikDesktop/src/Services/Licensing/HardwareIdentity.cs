/*
 * Builds a machine fingerprint from three sources: the system product UUID and baseboard serial
 * number, each read through WMI with a three-second timeout, and the Windows MachineGuid from the
 * registry. Any WMI part that fails leaves an empty string, but a missing MachineGuid throws, so
 * the installation identifier is the one required input. Read gathers the three values and passes
 * them to Hash.
 */
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace EvteVik.Desktop.Services.Licensing;

public static class HardwareIdentity
{
    public static string Read()
    {
        var uuid = ""; var board = "";
        try
        {
            using var s=new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"); s.Options.Timeout=TimeSpan.FromSeconds(3);
            // Only the first result is taken, and a null property becomes an empty string.
            using var r=s.Get();foreach(ManagementObject o in r){using(o)uuid=Convert.ToString(o["UUID"])??"";break;}
        }catch(ManagementException){}
        catch(System.Runtime.InteropServices.COMException){}
        catch(UnauthorizedAccessException){}
        catch(System.Security.SecurityException){}
        try
        {
            using var s=new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"); s.Options.Timeout=TimeSpan.FromSeconds(3);
            using var r=s.Get();foreach(ManagementObject o in r){using(o)board=Convert.ToString(o["SerialNumber"])??"";break;}
        }catch(ManagementException){}
        catch(System.Runtime.InteropServices.COMException){}
        catch(UnauthorizedAccessException){}
        catch(System.Security.SecurityException){}
        using var c=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var installation=c?.GetValue("MachineGuid")?.ToString() ?? throw new InvalidOperationException("Nie udało się odczytać identyfikatora instalacji Windows.");
        return Hash(uuid,board,installation);
    }

    public static string Hash(string uuid,string board,string installation)
    {
        // Each value is trimmed and uppercased so that case or whitespace differences produce the
        // same hash, and newlines keep the fields apart after the fixed prefix.
        var data="IxveLia-HWID/v1\n"+uuid.Trim().ToUpperInvariant()+"\n"+board.Trim().ToUpperInvariant()+"\n"+installation.Trim().ToUpperInvariant();
        // The SHA-256 digest of the UTF-8 text comes back as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    }
}
