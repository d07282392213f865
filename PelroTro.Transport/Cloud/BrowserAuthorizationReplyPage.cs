using System.Security.Cryptography;
using System.Text;

namespace PelroTro.Transport.Cloud;

/// <summary>Самодостаточная неинтерактивная страница локального ответа входа в браузере.</summary>
internal static class BrowserAuthorizationReplyPage
{
    private const string StyleSource = """
        :root{color-scheme:light dark;--background:#fff;--text:#1b272b;--muted:#52636b;--accent:#176b4d;--error:#a53325}
        *{box-sizing:border-box}
        body{margin:0;min-height:100vh;min-height:100svh;display:grid;place-items:center;padding:32px 24px;background:var(--background);color:var(--text);font:400 16px/1.6 system-ui,-apple-system,"Segoe UI",sans-serif}
        main{width:100%;max-width:42rem;text-align:center}
        h1{margin:0;color:var(--accent);font-size:clamp(1.35rem,3vw,1.6rem);font-weight:650;line-height:1.35;text-wrap:balance}
        .result-icon{display:inline-block;margin-right:.35em}
        p{margin:14px 0 0;color:var(--muted);text-wrap:pretty}
        .error h1{color:var(--error)}
        @media(prefers-color-scheme:dark){:root{--background:#161d21;--text:#edf3f1;--muted:#c0ceca;--accent:#80d8b0;--error:#ffac9f}}
        @media(forced-colors:active){h1,.error h1{color:CanvasText}}
        """;

    internal static string Html(bool accepted) => $$"""
        <!doctype html>
        <html lang="ru">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width,initial-scale=1">
        <title>PelroTro — {{(accepted ? "подтверждение входа получено" : "запрос входа недействителен")}}</title>
        <style>{{Style}}</style>
        </head>
        <body>
        <main class="{{(accepted ? "received" : "error")}}" aria-labelledby="result-title">
        <h1 id="result-title"><span class="result-icon" aria-hidden="true">{{(accepted ? "✓" : "!")}}</span>{{(accepted ? "Подтверждение входа получено" : "Запрос входа недействителен")}}</h1>
        <p>{{(accepted ? "Вы можете закрыть эту вкладку и вернуться в приложение PelroTro." : "Вернитесь в PelroTro и повторите вход через браузер.")}}</p>
        </main>
        </body>
        </html>
        """;

    /// <summary>
    /// Line endings are fixed to "\n" so the hash does not depend on how the source file was saved.
    /// Static initializers run in textual order, so this must stay above ContentSecurityPolicy.
    /// </summary>
    private static readonly string Style = StyleSource.ReplaceLineEndings("\n");

    /// <summary>
    /// The style-src hash covers the UTF-8 bytes of Style, so the text between the style tags in
    /// Html must match Style byte for byte. Any extra whitespace there makes the browser drop the
    /// styles. With default-src 'none', no other resource is allowed.
    /// </summary>
    internal static string ContentSecurityPolicy { get; } =
        $"default-src 'none'; style-src 'sha256-{Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Style)))}'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
}
