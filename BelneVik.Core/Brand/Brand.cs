namespace BelneVik.Core.Brand;

/// <summary>
/// Единственная правда о бренде и внешних ссылках: все URL, имя бренда и схема
/// deeplink берутся отсюда. При ребрендинге менять только здесь.
/// </summary>
public static class Brand
{
    /// <summary>Основной домен сайта. Без протокола, без пути.</summary>
    public const string Host = "belnevik.example";

    /// <summary>Хост личного кабинета.</summary>
    public const string LkHost = "lk.belnevik.example";

    /// <summary>Личный кабинет, URL.</summary>
    public const string LkUrl = "https://lk.belnevik.example";

    /// <summary>Telegram-бот, юзернейм без @.</summary>
    public const string BotUsername = "belnevikvpn_bot";

    /// <summary>Telegram-бот, URL.</summary>
    public const string BotUrl = "https://t.me/belnevikvpn_bot";

    /// <summary>Аккаунт поддержки, юзернейм без @.</summary>
    public const string SupportUsername = "belnevikvpn_support";

    /// <summary>Аккаунт поддержки, URL.</summary>
    public const string SupportUrl = "https://t.me/belnevikvpn_support";

    /// <summary>Схема собственного deeplink.</summary>
    public const string DeeplinkScheme = "ixrenix";

    /// <summary>Отображаемое имя приложения.</summary>
    public const string AppName = "BelneVik";
}
