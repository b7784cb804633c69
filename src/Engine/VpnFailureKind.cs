/*
 * Categories of session failure; None means no failure has been recorded yet, which the session
 * checks before classifying logs.
 */
namespace IxteNor.Engine
{
    public enum VpnFailureKind
    {
        None,
        WrongCredentials,
        ServerUnreachable,
        DnsFailure,
        TlsError,
        CertError,
        AdapterFailed,
        AdapterInUse,
        NeedAdmin,
        ConfigError,
        CryptoMismatch,
        Timeout,
        EngineMissing,
        UacDenied,
        OtherFatal,
        Unknown,
    }
}
