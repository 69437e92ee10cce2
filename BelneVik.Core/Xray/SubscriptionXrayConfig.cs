namespace BelneVik.Core.Xray;

/// <summary>
/// Результат переноса подписки: готовый xray-конфиг плюс заметки об исключённых outbound'ах
/// и признаки того, задаёт ли подписка маршрутизацию и DNS.
/// </summary>
/// <param name="Notes">Человекочитаемые причины исключений: исключённые outbound'ы.</param>
public sealed record SubscriptionXrayConfig(
    string Json, IReadOnlyList<string> Notes, bool SubscriptionRouting, bool SubscriptionDns);
