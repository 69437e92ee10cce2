namespace BelneVik.Core.Xray;

/// <summary>Безопасность соединения. Значения берутся из параметра <c>security</c> ссылки.</summary>
public enum Security
{
    /// <summary>
    /// None is the zero value, the default when unset.
    /// </summary>
    None,
    Tls,
    Reality,
    Xtls
}

/// <summary>
/// Транспорт. В конфиг Xray попадает как <c>streamSettings.network</c>.
/// </summary>
public enum Transport
{
    Tcp,
    Ws,
    Http,
    Xhttp,
    Grpc,
    H2,
    Kcp,
    Quic,
    HttpUpgrade
}
