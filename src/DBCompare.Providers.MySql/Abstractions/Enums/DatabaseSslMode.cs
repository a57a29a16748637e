/*
 * How a connection uses SSL: not at all, when the server offers it, always, or always with the
 * server certificate checked against a CA, and against the host name too.
 */
namespace DBCompare.Providers.Abstractions.Enums;

/// <summary>
/// Legt fest, wie eine Verbindung SSL verwendet.
/// </summary>
public enum DatabaseSslMode
{
    Disabled,
    Preferred,
    Required,
    VerifyCa,
    VerifyFull
}
