namespace BelneVik.Core.Xray;

/// <summary>
/// Общий интерфейс всех конкретных профилей.
/// </summary>
public interface IProxyProfile
{
    /// <summary>
    /// Every implementing profile must supply all members, since none has a default.
    /// </summary>
    string Address { get; }
    int Port { get; }
    string Tag { get; }
    string Description { get; }
    string OriginalUri { get; }

    /// <summary>Стабильный ключ профиля.</summary>
    string StableKey { get; }

    /// <summary>Отображаемое имя протокола.</summary>
    string ProtocolDisplayName { get; }

    /// <summary>Транспорт из исходной ссылки, как он был написан.</summary>
    string TransportRaw { get; }
}
