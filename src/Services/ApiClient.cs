/*
 * Wraps one HttpClient for the POS server's JSON API. Public methods build a relative path and
 * call GetRawAsync or PostAsync, or send the request directly for invoice downloads. ReadOrThrow
 * turns a non-success reply into an ApiException carrying the server's message and any per-field
 * validation errors. Transport failures become ApiExceptions of kind Network or Timeout. Replies
 * are read with the shared JsonOpts, and list endpoints go through tolerant parsers that accept
 * either a paginator object or a bare array. The bearer token is fixed when the client is
 * constructed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using ErpPos.Models;

namespace ErpPos.Services;

/// <summary>What went wrong in a failed request.</summary>
public enum ApiErrorKind { Unknown, Server, Network, Timeout }

/// <summary>Error raised by <see cref="ApiClient"/> for failed requests.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Server comes from ReadOrThrow for HTTP error replies, Network and Timeout from transport
    /// failures, and Unknown from Deserialize when a success body reads as null.
    /// </summary>
    public ApiErrorKind Kind { get; }
    /// <summary>
    /// Stays 0 for errors that did not come from an HTTP reply, such as network failures, timeouts
    /// and empty bodies.
    /// </summary>
    public int StatusCode { get; }
    /// <summary>
    /// Maps each field name under the reply's "errors" object to its string messages. It is null
    /// when there is no such object or the body is not JSON. A field whose value is not an array
    /// maps to an empty list.
    /// </summary>
    public IReadOnlyDictionary<string, List<string>>? Validation { get; }

    public ApiException(string message, ApiErrorKind kind = ApiErrorKind.Unknown, int statusCode = 0,
        IReadOnlyDictionary<string, List<string>>? validation = null) : base(message)
    {
        Kind = kind;
        StatusCode = statusCode;
        Validation = validation;
    }

    /// <summary>
    /// Only ReadOrThrow sets a real status, so network and timeout errors are never reported as
    /// unauthorized.
    /// </summary>
    public bool IsUnauthorized => StatusCode == 401;

    /// <summary>All validation messages joined, or the plain message when there are none.</summary>
    public string FlattenedValidation =>
        Validation is { Count: > 0 }
            ? string.Join(" · ", Validation.Values.SelectMany(v => v))
            : Message;
}

/// <summary>
/// Thin client for the POS server's JSON API. Calls carry a bearer token
/// when one is supplied.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// These options are shared by every read. Case-insensitive matching lets "id" bind to Id, and
    /// the converter loosens bool parsing. Request bodies sent by PostAsJsonAsync do not use these
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new FlexibleBoolConverter() }
    };

    private readonly HttpClient _http;
    public string BaseUrl { get; }

    /// <summary>
    /// A null or empty token leaves out the Authorization header. The token cannot be changed
    /// later, so a new token needs a new ApiClient, as AppState.SignIn does.
    /// </summary>
    public ApiClient(string baseUrl, string? token = null)
    {
        // Trimming the trailing slash lets image URLs be built as BaseUrl + "/storage/…" without a
        // doubled slash. The base address gets it back, so relative request paths keep a path in the
        // server URL.
        BaseUrl = baseUrl.TrimEnd('/');
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            AllowAutoRedirect = true
        };
        // When a request runs past the 30-second timeout, HttpClient raises TaskCanceledException,
        // which the request helpers turn into ApiErrorKind.Timeout.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(BaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        _http.DefaultRequestHeaders.Add("Accept", "application/json");
        // Some server WAF rules reject requests with an empty User-Agent.
        _http.DefaultRequestHeaders.Add("User-Agent", "ErpPos-Windows/1.0");
        // Marks this as an AJAX/API call so the server returns JSON errors
        // instead of redirecting to the login page.
        _http.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        if (!string.IsNullOrEmpty(token))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        var req = new LoginRequest { Email = email, Password = password, DeviceName = "POS Terminal" };
        return await PostAsync<LoginResponse>("/api/auth/login", req);
    }

    /// <summary>
    /// Example: search "red cup" with warehouse 3 gives
    /// "/api/products?per_page=200&amp;search=red+cup&amp;warehouse_id=3". UrlEncode writes the
    /// space as "+".
    /// </summary>
    public async Task<List<Product>> ProductsAsync(string? search = null, long? warehouseId = null)
    {
        // Fetch up to 200 products in one page.
        var path = "/api/products?per_page=200";
        if (!string.IsNullOrWhiteSpace(search))
            path += "&search=" + HttpUtility.UrlEncode(search);
        // A null, zero or negative warehouse id is left off the query.
        if (warehouseId is > 0)
            path += "&warehouse_id=" + warehouseId;
        // Malformed JSON makes JsonDocument.Parse throw JsonException, which reaches the caller as
        // is, not as an ApiException.
        var products = ParseProductList(await GetRawAsync(path));

        // The API returns a relative storage path; the POS adds an absolute
        // file URL under storage/.
        foreach (var p in products)
        {
            if (!string.IsNullOrWhiteSpace(p.Image))
            {
                var imagePath = p.Image.TrimStart('/');
                p.ImageUrl = imagePath.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? imagePath
                    : $"{BaseUrl}/storage/{imagePath}";
            }
        }
        return products;
    }

    /// <summary>Public POS login artwork.</summary>
    public async Task<string?> LoginBackgroundUrlAsync()
    {
        // Any failure here returns null: network errors, error statuses, bad JSON, or a missing or
        // non-string "url".
        try
        {
            var raw = await GetRawAsync("/api/pos/login-background");
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                return u.GetString();
        }
        catch { /* use local/default */ }
        return null;
    }

    public async Task<List<Category>> CategoriesAsync()
        => await GetAsync<List<Category>>("/api/categories");

    public async Task<List<CustomerSummary>> CustomersAsync(string? search = null)
    {
        var path = "/api/customers?per_page=30";
        if (!string.IsNullOrWhiteSpace(search))
            path += "&search=" + HttpUtility.UrlEncode(search);
        var raw = await GetRawAsync(path);
        return ParseCustomerList(raw);
    }

    /// <summary>
    /// Tolerant parse: accepts either a paginator ({data:[…]}) or a bare array.
    /// </summary>
    private static List<CustomerSummary> ParseCustomerList(string raw)
    {
        // An object with a "data" array yields that array, and a bare array yields the whole body.
        // Any other shape, such as an object without "data" or a scalar, yields an empty list
        // rather than an error.
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Array)
        {
            // The array's raw text is deserialized again on its own so that JsonOpts applies to
            // it.
            return JsonSerializer.Deserialize<List<CustomerSummary>>(data.GetRawText(), JsonOpts) ?? new();
        }
        if (root.ValueKind == JsonValueKind.Array)
            return JsonSerializer.Deserialize<List<CustomerSummary>>(raw, JsonOpts) ?? new();
        return new();
    }

    public async Task<CustomerSummary> CreateCustomerAsync(string name, string? phone, string? email)
        => await PostAsync<CustomerSummary>("/api/customers",
            new CreateCustomerRequest { Name = name, Phone = string.IsNullOrWhiteSpace(phone) ? null : phone, Email = string.IsNullOrWhiteSpace(email) ? null : email });

    public async Task<List<SaleSummary>> RecentSalesAsync(int perPage = 20)
        => ParseSummaryList(await GetRawAsync($"/api/sales?mine=1&per_page={perPage}"));

    /// <summary>Sales with balance still due, for collection.</summary>
    public async Task<List<SaleSummary>> OutstandingSalesAsync(int perPage = 50)
    {
        // Query the two statuses with balance due and merge on id.
        var unpaid = ParseSummaryList(await GetRawAsync($"/api/sales?mine=1&payment_status=unpaid&per_page={perPage}"));
        // The two requests run one after the other. If either one throws, nothing is returned.
        var partial = ParseSummaryList(await GetRawAsync($"/api/sales?mine=1&payment_status=partial&per_page={perPage}"));
        // A sale in both pages is kept once, taking its unpaid-page copy, and the newest id comes
        // first. Example: unpaid [9,4] and partial [7,4] give [9,7,4].
        return unpaid.Concat(partial).GroupBy(s => s.Id).Select(g => g.First()).OrderByDescending(s => s.Id).ToList();
    }

    /// <summary>
    /// Tolerant parse: accepts either a paginator ({data:[…]}) or a bare array,
    /// so the screen never fails to load.
    /// </summary>
    private static List<SaleSummary> ParseSummaryList(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.Deserialize<List<SaleSummary>>(data.GetRawText(), JsonOpts) ?? new();
        }
        if (root.ValueKind == JsonValueKind.Array)
            return JsonSerializer.Deserialize<List<SaleSummary>>(raw, JsonOpts) ?? new();
        return new();
    }

    /// <summary>Downloads the A4 invoice PDF for printing / saving.</summary>
    public async Task<byte[]> InvoicePdfAsync(long saleId)
    {
        try
        {
            // The path has no leading slash, so it resolves under any path in the base address.
            using var resp = await _http.GetAsync($"api/sales/{saleId}/invoice-pdf");
            // ReadOrThrow always throws for a non-success status, so its return value is never
            // used here.
            if (!resp.IsSuccessStatusCode) await ReadOrThrow(resp);
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch (HttpRequestException ex) { throw Network(ex); }
        catch (TaskCanceledException ex) { throw Timeout(ex); }
    }

    /// <summary>The invoice as printable HTML.</summary>
    public async Task<string> InvoiceHtmlAsync(long saleId)
    {
        try
        {
            using var resp = await _http.GetAsync($"api/sales/{saleId}/invoice-html");
            if (!resp.IsSuccessStatusCode) await ReadOrThrow(resp);
            return await resp.Content.ReadAsStringAsync();
        }
        catch (HttpRequestException ex) { throw Network(ex); }
        catch (TaskCanceledException ex) { throw Timeout(ex); }
    }

    /// <summary>
    /// Tolerant parse: /api/products may return a paginator
    /// ({data:[…], current_page,…}) or a bare array. Handle both shapes.
    /// </summary>
    private static List<Product> ParseProductList(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.Deserialize<List<Product>>(data.GetRawText(), JsonOpts) ?? new();
        }
        if (root.ValueKind == JsonValueKind.Array)
            return JsonSerializer.Deserialize<List<Product>>(raw, JsonOpts) ?? new();
        return new();
    }

    public async Task<Product> LookupAsync(string code, long? warehouseId = null)
    {
        // EscapeDataString keeps the code as a single path segment. For example, "A/1 2" becomes
        // "A%2F1%202".
        var path = $"/api/products/lookup/{Uri.EscapeDataString(code)}";
        if (warehouseId is > 0)
            path += "?warehouse_id=" + warehouseId;
        return await GetAsync<Product>(path);
    }

    public async Task<List<Warehouse>> WarehousesAsync()
        => await GetAsync<List<Warehouse>>("/api/warehouses?pos=1");

    public async Task<List<CashAccount>> CashAccountsAsync()
        => await GetAsync<List<CashAccount>>("/api/accounting/accounts");

    public async Task<SaleResult> CreateSaleAsync(CreateSaleRequest request)
        => await PostAsync<SaleResult>("/api/sales", request);

    public async Task<ReturnResult> CreateReturnAsync(CreateReturnRequest request)
        => await PostAsync<ReturnResult>("/api/sales/returns", request);

    public async Task RecordPaymentAsync(long saleId, decimal amount, string method, long? cashAccountId)
    {
        var req = new RecordPaymentRequest { Amount = amount, Method = method, CashAccountId = cashAccountId };
        // The reply is read as a JsonElement and then discarded. A success status whose body is
        // not valid JSON still makes this call throw.
        await PostAsync<JsonElement>($"/api/sales/{saleId}/payments", req);
    }

    private async Task<T> GetAsync<T>(string path)
    {
        var raw = await GetRawAsync(path);
        return Deserialize<T>(raw);
    }

    private async Task<string> GetRawAsync(string path)
    {
        try
        {
            using var resp = await _http.GetAsync(path.TrimStart('/'));
            return await ReadOrThrow(resp);
        }
        catch (HttpRequestException ex) { throw Network(ex); }
        catch (TaskCanceledException ex) { throw Timeout(ex); }
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        try
        {
            // PostAsJsonAsync uses its own web default options here, which give camelCase names,
            // not JsonOpts.
            using var resp = await _http.PostAsJsonAsync(path.TrimStart('/'), body);
            var raw = await ReadOrThrow(resp);
            return Deserialize<T>(raw);
        }
        catch (HttpRequestException ex) { throw Network(ex); }
        catch (TaskCanceledException ex) { throw Timeout(ex); }
    }

    /// <summary>
    /// The body is read before the status check so that an error reply's JSON can be mined.
    /// Example: a 422 with {"message":"Invalid","errors":{"email":["taken"]}} throws Message
    /// "Invalid", StatusCode 422 and Validation {email:[taken]}, so FlattenedValidation is "taken".
    /// </summary>
    private static async Task<string> ReadOrThrow(HttpResponseMessage resp)
    {
        var raw = await resp.Content.ReadAsStringAsync();
        if (resp.IsSuccessStatusCode)
            return raw;

        // This generic text survives when the body is not JSON or has no "message".
        var msg = $"Request failed ({(int)resp.StatusCode})";
        IReadOnlyDictionary<string, List<string>>? validation = null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // A non-string "message", or a root that is not an object, throws
            // InvalidOperationException. The catch below handles it, and any message already read
            // is kept.
            if (doc.RootElement.TryGetProperty("message", out var m))
                msg = m.GetString() ?? msg;
            if (doc.RootElement.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Object)
            {
                var dict = new Dictionary<string, List<string>>();
                foreach (var prop in errs.EnumerateObject())
                {
                    var list = new List<string>();
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                        foreach (var s in prop.Value.EnumerateArray())
                            if (s.ValueKind == JsonValueKind.String) list.Add(s.GetString()!);
                    dict[prop.Name] = list;
                }
                validation = dict;
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { /* keep generic message */ }

        throw new ApiException(msg, ApiErrorKind.Server, (int)resp.StatusCode, validation);
    }

    /// <summary>
    /// A success body of JSON null, for a reference type, becomes an ApiException of kind Unknown.
    /// Malformed JSON throws JsonException instead.
    /// </summary>
    private static T Deserialize<T>(string raw)
    {
        var value = JsonSerializer.Deserialize<T>(raw, JsonOpts);
        return value ?? throw new ApiException("Empty or invalid response from server.");
    }

    private static ApiException Network(HttpRequestException ex)
        => new("Network error: " + ex.Message + ". Check the server URL and connection.", ApiErrorKind.Network);

    /// <summary>
    /// Every TaskCanceledException is reported as a timeout, whatever caused the cancellation.
    /// </summary>
    private static ApiException Timeout(TaskCanceledException _)
        => new("The request timed out. Check the connection and try again.", ApiErrorKind.Timeout);
}

/// <summary>
/// JSON booleans in server responses can arrive as 1/0, "1"/"0", or
/// "true"/"false". The strict System.Text.Json bool converter rejects
/// numbers and numeric strings outright. This accepts all variants instead
/// of requiring literal true/false tokens.
/// </summary>
public sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    /// <summary>
    /// Any nonzero integer reads as true. A number that does not fit Int32, such as 1.5, makes
    /// GetInt32 throw. Among strings, only "1", "true", "True" and "yes" are true, so "TRUE", "0"
    /// and "no" are false. Null and any other token read as false.
    /// </summary>
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.Number => reader.GetInt32() != 0,
            JsonTokenType.String => reader.GetString() is "1" or "true" or "True" or "yes",
            JsonTokenType.Null => false,
            _ => false
        };

    /// <summary>
    /// Writing always emits literal true or false tokens, never 1 or 0.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
