/*
 * Immutable outcome of a license check, in which Offline defaults to false and Until to null.
 */
namespace EvteVik.Desktop.Services.Licensing;

public sealed record LicenseResult(bool Allowed,string Status,string Message,bool Offline=false,DateTimeOffset? Until=null);
