using System.Windows;

namespace MelraFen.UI.Themes;

/// <summary>리소스 문자열을 찾고, 없으면 대신할 말을 쓴다.</summary>
public static class L
{
    /// <summary>키의 문자열. 리소스가 없거나 비었으면 <paramref name="fallback"/>.</summary>
    public static string T(string key, string fallback)
    {
        // With no Application, or with a resource that is not a string, the fallback is used.
        string? text = Application.Current?.TryFindResource(key) as string;
        if (!string.IsNullOrEmpty(text))
        {
            return text;
        }

        return fallback;
    }

    /// <summary>키의 서식 문자열에 인자를 채운다. 서식과 인자가 맞지 않으면 서식 문자열 그대로.</summary>
    public static string F(string key, string fallback, params object[] args)
    {
        string format = T(key, fallback);
        try
        {
            // A bad brace or an index past the arguments throws FormatException. The text is then
            // returned unformatted, with its placeholders still visible.
            return string.Format(format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }
}
