using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Windows.Networking.WinDivert;

/// <summary>A failed WinDivert call: the operation, its Win32 error and a short detail.</summary>
public sealed class WinDivertException : IOException, INativeDiagnosticError
{
    public WinDivertException(string operation, int errorCode, string? detail = null, Exception? innerException = null)
        : base(BuildMessage(operation, errorCode, detail), innerException)
    {
        Operation = operation;
        ErrorCode = errorCode;
        Detail = detail;
    }

    public string Operation { get; }
    public int ErrorCode { get; }
    public string? Detail { get; }
    public int NativeResult => ErrorCode;
    public string NativeCall => "WinDivert." + Operation;

    private static string BuildMessage(string operation, int errorCode, string? detail)
    {
        var reason = errorCode switch
        {
            2 => "драйвер WinDivert не найден",
            5 => "нужны права администратора",
            87 => "неверный фильтр или параметр",
            126 => "библиотека WinDivert.dll не найдена",
            193 => "библиотека WinDivert.dll другой разрядности",
            577 => "подпись драйвера WinDivert не принята",
            654 => "загружена несовместимая версия драйвера WinDivert",
            1275 => "драйвер WinDivert заблокирован",
            1753 => "служба Base Filtering Engine отключена",
            _ => $"код ошибки {errorCode}"
        };
        return string.IsNullOrWhiteSpace(detail)
            ? $"WinDivert: операция {operation} не выполнена ({reason})."
            : $"WinDivert: операция {operation} не выполнена ({reason}); {detail}.";
    }
}
