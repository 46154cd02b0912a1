/*
 * Serves an authorized admin page that lists blacklisted SHA256 fingerprints 100 at a time and
 * accepts new ones, either as one typed key or as an uploaded TXT file. Each route first asks a
 * caller-supplied delegate for a BlacklistStore and answers 503 when it gets null. Both POST
 * routes go through AddAsync, which caps the body and form shape, checks the antiforgery token,
 * parses keys with BlacklistKeys, adds them, and re-renders the page with a count notice. Page
 * assembles the HTML by hand, HTML-encoding the path, token and fingerprint strings, and sets
 * no-store and Content-Security-Policy headers.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace BriviRa;

/// <summary>Добавление отпечатков в чёрный список доверия.</summary>
public static class BlacklistAdministration
{
    /// <summary>
    /// Authorization policy applied to the whole route group, so the GET page and both POST
    /// handlers require it.
    /// </summary>
    public const string PolicyName = "BriviRa.ManageTrust";

    /// <summary>
    /// Used both for routing and, joined with PathBase, for form actions and pager links, so links
    /// still resolve when the app is mounted under a sub-path.
    /// </summary>
    private const string Prefix = "/admin/blacklist";
    // Целая форма с TXT и антиподделочным токеном.
    private const int MaxFormBytes = 278_528;

    /// <summary>
    /// GetRequiredService throws rather than returning null, so with this overload the 503 branches
    /// are not reached through a missing registration.
    /// </summary>
    public static IEndpointRouteBuilder MapBriviRaBlacklist(this IEndpointRouteBuilder endpoints) =>
        endpoints.MapBriviRaBlacklist(static context =>
            context.RequestServices.GetRequiredService<BlacklistStore>());

    /// <summary>Регистрирует страницу и её обработчики на общем префиксе.</summary>
    public static IEndpointRouteBuilder MapBriviRaBlacklist(
        this IEndpointRouteBuilder endpoints,
        Func<HttpContext, BlacklistStore?> openStore)
    {
        var group = endpoints.MapGroup(Prefix).RequireAuthorization(PolicyName);
        // A missing page query value means the first page; out-of-range values are rejected inside
        // Page.
        group.MapGet("", (HttpContext context, IAntiforgery antiforgery, int? page) =>
        {
            var store = openStore(context);
            return store is null
                ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable)
                : Page(context, store, antiforgery, page ?? 0);
        });
        // Passes import=false, so exactly one "key" field and no files are expected.
        group.MapPost("/add", async (HttpContext context, IAntiforgery antiforgery) =>
        {
            var store = openStore(context);
            return store is null
                ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable)
                : await AddAsync(context, store, antiforgery, false);
        });
        // Файл с несколькими ключами добавляется одним вызовом.
        group.MapPost("/import", async (HttpContext context, IAntiforgery antiforgery) =>
        {
            var store = openStore(context);
            return store is null
                ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable)
                : await AddAsync(context, store, antiforgery, true);
        });
        // Returns the same builder so further mappings can be chained.
        return endpoints;
    }

    /// <summary>
    /// Returns either the re-rendered page (200, or 400 with the error text) or a bare status or
    /// message for token, size, form-limit and busy-database failures.
    /// </summary>
    private static async Task<IResult> AddAsync(
        HttpContext context,
        BlacklistStore store,
        IAntiforgery antiforgery,
        bool import)
    {
        var request = context.Request;
        if (!request.HasFormContentType)
        {
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        }
        // A missing Content-Length compares as false here, so chunked bodies are caught only by
        // the body-size limit set next.
        if (request.ContentLength > MaxFormBytes)
        {
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        }
        // Лимит тела только сужается до размера формы и не расширяет уже меньший.
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is
            { IsReadOnly: false } body && body.MaxRequestBodySize is null or > MaxFormBytes)
        {
            // For example, a server limit of 30,000,000 drops to 278,528, while an existing limit
            // of 100,000 is left alone.
            body.MaxRequestBodySize = MaxFormBytes;
        }
        // Installing a FormFeature with these options before ReadFormAsync makes the form reader
        // enforce them: at most 4 fields, 1024 characters per value, and 262,144 bytes for the
        // file section.
        context.Features.Set<IFormFeature>(new FormFeature(request, new FormOptions
        {
            ValueCountLimit = 4,
            ValueLengthLimit = 1024,
            MultipartBodyLengthLimit = BlacklistKeys.MaxBytes,
            MultipartHeadersLengthLimit = 2048,
            MultipartBoundaryLengthLimit = 128
        }));
        try
        {
            // A failed token check throws AntiforgeryValidationException, which leads to a plain
            // 400 without any keys being parsed.
            await antiforgery.ValidateRequestAsync(context);
            var form = await request.ReadFormAsync(context.RequestAborted);
            string[] keys;
            if (import)
            {
                // Только один файл в поле keys.
                if (form.Files.Count != 1 || form.Files[0].Name != "keys")
                {
                    throw new FormatException("Выберите один TXT-файл.");
                }
                await using var stream = form.Files[0].OpenReadStream();
                // One malformed line makes the whole file fail with FormatException, so nothing
                // from that file is added.
                keys = await BlacklistKeys.ReadAsync(stream, context.RequestAborted);
                if (keys.Length == 0)
                {
                    // Иначе пустой файл обманчиво высветит «Добавлено: 0».
                    throw new FormatException("В файле нет ключей.");
                }
            }
            else
            {
                // Normalize accepts only 64 hex digits, with or without the SHA256: prefix; a null
                // value becomes "" and is rejected the same way.
                if (form.Files.Count is not 0 ||
                    !form.TryGetValue("key", out var values) || values.Count != 1)
                {
                    throw new FormatException("Укажите один открытый ключ или отпечаток.");
                }
                keys = [BlacklistKeys.Normalize(values[0] ?? "")];
            }
            // Checked just before the store is changed, so an aborted request adds nothing.
            context.RequestAborted.ThrowIfCancellationRequested();
            // The notice counts everything not added as already listed, e.g. 5 keys with 3 added
            // shows 3 and 2.
            var added = store.Add(keys);
            // The POST response renders the first page directly instead of redirecting.
            return Page(context, store, antiforgery, 0,
                $"Добавлено: {added}. Уже в списке: {keys.Length - added}.");
        }
        catch (AntiforgeryValidationException)
        {
            return Results.BadRequest("Обновите страницу и повторите действие.");
        }
        catch (FormatException error)
        {
            // Input errors keep the page and forms visible, with the message in the notice area
            // and status 400.
            return Page(context, store, antiforgery, 0, error.Message, StatusCodes.Status400BadRequest);
        }
        catch (BadHttpRequestException error) when (error.StatusCode is StatusCodes.Status413PayloadTooLarge)
        {
            // Raised while reading the body once the size limit set above is exceeded.
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        }
        catch (InvalidDataException)
        {
            // The form reader throws this when a FormOptions limit is exceeded, such as a fifth
            // field or a value over 1024 characters.
            return Results.BadRequest("Форма не прочитана. Размер TXT ограничен 256 КиБ.");
        }
        catch (DatabaseException error) when (error.IsBusy)
        {
            // A busy database is reported as 503 so the request can be retried; other database
            // errors propagate.
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static IResult Page(
        HttpContext context,
        BlacklistStore store,
        IAntiforgery antiforgery,
        int page,
        string? notice = null,
        int status = StatusCodes.Status200OK)
    {
        // Accepts pages 0 to 100,000, the same upper bound the "next" link respects.
        if (page is < 0 or > 100_000)
        {
            return Results.BadRequest("Неверная страница.");
        }

        // Stores the antiforgery cookie and returns the matching request token, which is placed in
        // both forms.
        var tokens = antiforgery.GetAndStoreTokens(context);
        var target = HtmlEncode(context.Request.PathBase + Prefix);
        var token = $"<input type=\"hidden\" name=\"{HtmlEncode(tokens.FormFieldName)}\" value=\"{HtmlEncode(tokens.RequestToken ?? "")}\">";
        var rows = new StringBuilder();
        // The pager below assumes a full page holds 100 entries.
        var entries = store.List(page);
        foreach (var entry in entries)
        {
            _ = rows.Append("<tr><td><code>").Append(HtmlEncode(entry.Fingerprint)).Append("</code></td><td>")
                .Append(entry.AddedAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Append("</td></tr>");
        }
        if (entries.Length == 0)
        {
            _ = rows.Append("<tr><td colspan=\"2\">Список пуст.</td></tr>");
        }
        var pager = new StringBuilder();
        if (page > 0)
        {
            _ = pager.Append("<a href=\"").Append(target).Append("?page=").Append(page - 1)
                .Append("\" rel=\"prev\">Выше</a>");
        }
        // The next link appears only on a full page, so when the total is an exact multiple of
        // 100, the last link leads to an empty page.
        if (entries.Length == 100 && page < 100_000)
        {
            _ = pager.Append("<a href=\"").Append(target).Append("?page=").Append(page + 1)
                .Append("\" rel=\"next\">Ниже</a>");
        }
        var result = notice is null ? "" : $"<p class=\"ok\">{HtmlEncode(notice)}</p>";
        // These headers keep the page out of caches, stop MIME sniffing, drop the Referer header
        // and allow only inline styles and same-origin form posts.
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'; style-src 'unsafe-inline'";
        // The $$ raw string keeps single CSS braces literal while {{name}} interpolates; status
        // carries 400 when an error notice is shown.
        return Results.Content($$"""
            <!doctype html><html lang="ru"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Чёрный список BriviRa</title><style>:root{--line:#9957212f;--warn:#b45309;color-scheme:light}body{max-width:1180px;margin:0 auto;padding:28px;font:16px/1.55 ui-serif,Georgia,'Times New Roman',serif;color:#211b16;background:linear-gradient(90deg,#af3b27 0 3px,transparent 3px),#fffaf0}header,.add,.rows{border-bottom:1px solid var(--line);padding-bottom:1rem;margin-top:1rem}h1{font-size:clamp(2.2rem,6vw,4.6rem);line-height:.9;letter-spacing:-.055em}code,th,.note,a{font-family:ui-monospace,'JetBrains Mono','DejaVu Sans Mono',monospace}.add{display:grid;gap:.7rem}input,textarea{border:1px solid #3b291d;background:#fffdf7;padding:.7rem;font-size:1rem;color:#211b16}textarea{resize:vertical;overflow-wrap:anywhere;min-height:4.2rem}button,a{border:1px solid #af3b27;background:#af3b27;color:#fff;padding:.7rem 1rem;text-decoration:none;cursor:pointer;width:fit-content}a{background:transparent;color:#8f351f}.ok,.warn{font-family:ui-monospace,'JetBrains Mono',monospace;border-left:4px solid var(--warn);padding:.8rem 1rem;background:#fff8e6}nav{display:flex;justify-content:space-between;gap:1rem;border-bottom:1px solid var(--line);padding-bottom:.7rem}nav strong{letter-spacing:.18em;text-transform:uppercase}nav a{border:0;background:transparent;padding:0;color:#60483a}table{width:100%;border-collapse:collapse;margin-top:1rem}th,td{border-bottom:1px solid var(--line);border-left:1px solid var(--line);padding:.7rem;text-align:left;vertical-align:top}th{background:#f0e4cf}td code{overflow-wrap:anywhere}.note{border:1px solid var(--line);background:#f0e4cf;padding:1rem}.pager{display:flex;gap:.8rem}.pager a{background:transparent;color:#8f351f;padding-inline:.2rem}</style><body><nav><strong>BriviRa</strong><a href="/">главная</a></nav><header><h1>Чёрный список доверенных отпечатков</h1><p class="note">Ключ попадёт в <code>config/blacklist/fingerprints</code>. Или загрузите TXT: первая активная колонка UTF-8-строки — открытый OpenSSH-ключ либо <code>SHA256:</code> и 64 hex-цифры; <code>#</code> пропускает комментарии. Запись не возвращает память или транспорт с возрастом ключа больше 10 минут в истории устройства. Автоблокировки не исчезают, ручной вход отсюда сниматься не будет.</p></header>{{result}}<form class="add" method="post" action="{{target}}/import" enctype="multipart/form-data" autocomplete="off">{{token}}<label>TXT с ключами<input type="file" name="keys" accept=".txt,text/plain" required></label><button>Загрузить список</button></form><form class="add" method="post" action="{{target}}/add" enctype="multipart/form-data" autocomplete="off" spellcheck="false">{{token}}<textarea name="key" rows="2" maxlength="1024" placeholder="ssh-ed25519 AAAA… lab@host или SHA256:…" required></textarea><button>Добавить</button></form><section class="rows"><h2>Действующие Битый и SCD</h2><table><thead><tr><th>SHA256</th><th>Занесён UTC</th></tr></thead><tbody>{{rows}}</tbody></table><div class="pager">{{pager}}</div></section></body></html>
            """, "text/html; charset=utf-8", null, status);
    }

    /// <summary>
    /// HtmlEncoder.Default also encodes quotes, so the result is valid inside the double-quoted
    /// attributes used above.
    /// </summary>
    private static string HtmlEncode(string value) => HtmlEncoder.Default.Encode(value);
}
