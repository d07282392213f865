namespace PelroTro.Transport.Cloud;

/// <summary>Определяет, нужен ли вход в аккаунт перед подключением клиента.</summary>
public static class EngineerAccountConnectionPolicy
{
    /// <summary>Возвращает <see langword="true"/>, если подключение нельзя начинать без входа.</summary>
    public static bool RequiresLogin(bool accessLevelsEnabled, bool signedIn)
        => accessLevelsEnabled && !signedIn;

    /// <summary>Возвращает причину, почему кнопка подключения неактивна, если вход требуется.</summary>
    public static string SignedOutMessage(bool accessLevelsEnabled)
        => accessLevelsEnabled
            ? "Для подключения войдите в аккаунт PelroTro. Сохранённые объекты доступны без входа."
            : "Вход необязателен. Объекты сохранены на этом компьютере.";
}
