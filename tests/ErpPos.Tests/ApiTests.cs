/*
 * Runs ApiClient and AppState against PosServerApp, which is started once in-process on a free
 * loopback port and shared by every test in the "pos" collection. The server keeps its seeded data
 * in memory for the whole run. Sales and stock changes made by one test therefore remain for the
 * next, so assertions pick out their own sales by id instead of counting totals. Tests either sign
 * in through SignInAsync, which logs in and then hands the token to AppState.Current the way the
 * program does, or use a bare client to check unauthenticated and network failures.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ErpPos.Models;
using ErpPos.Services;
using ErpPos.Stubs;
using Microsoft.AspNetCore.Builder;

namespace ErpPos.Tests;

/// <summary>The stand-in POS server, started in-process once for the API tests.</summary>
public sealed class PosServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS choose a free port. Url is meaningful only after InitializeAsync has
    /// started the app and the real bound address is known.
    /// </summary>
    public WebApplication App { get; } = PosServerApp.Build(["--urls", "http://127.0.0.1:0"]);
    public string Url => App.Urls.First();
    public Task InitializeAsync() => App.StartAsync();
    public Task DisposeAsync() => App.StopAsync();
}

/// <summary>
/// xUnit creates one fixture for the whole collection and runs its test classes one after another.
/// That way AppState.Current, a shared static, is never signed in by two tests at once.
/// </summary>
[CollectionDefinition("pos")]
public sealed class PosCollection : ICollectionFixture<PosServerFixture>;

[Collection("pos")]
public class ApiTests(PosServerFixture pos)
{
    /// <summary>Signs in as the program does, with a trailing slash on the URL, and gives AppState's client.</summary>
    private async Task<ApiClient> SignInAsync(string email = "cashier@erppos.test", string password = "secret123")
    {
        var login = await new ApiClient(pos.Url + "/").LoginAsync(email, password);
        AppState.Current.SignIn(pos.Url + "/", login.Token, login.User);
        return AppState.Current.Api!;
    }

    private static Task<SaleResult> SellAsync(ApiClient api, decimal paid, params SaleItemRequest[] items)
        => api.CreateSaleAsync(new CreateSaleRequest { WarehouseId = 1, CashAccountId = 1, PaymentMethod = "cash", PaidAmount = paid, Items = [.. items] });

    private static SaleItemRequest Juice(decimal quantity) => new() { ProductId = 2, Quantity = quantity, UnitPrice = 3.50m };

    [Fact]
    public async Task Sign_in_and_out()
    {
        var api = await SignInAsync();
        Assert.True(AppState.Current.IsAuthenticated);
        Assert.Equal(pos.Url, api.BaseUrl);
        Assert.Equal("Casey Cashier", AppState.Current.User!.Name);

        AppState.Current.SignOut();
        Assert.False(AppState.Current.IsAuthenticated);
        // Signing out ends the session but keeps the server URL for the next login.
        Assert.Equal(pos.Url, AppState.Current.BaseUrl);

        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(pos.Url).LoginAsync("cashier@erppos.test", "wrong"));
        // A wrong password comes back as HTTP 422 of kind Server, not as unauthorized, and its one
        // field error is the flattened message.
        Assert.Equal((422, ApiErrorKind.Server), (ex.StatusCode, ex.Kind));
        Assert.Equal("These credentials do not match our records.", ex.FlattenedValidation);

        // A server URL with a path keeps that path on every call.
        await using var proxied = PosServerApp.Build(["--urls", "http://127.0.0.1:0", "--PathBase", "/pos"]);
        await proxied.StartAsync();
        Assert.Equal("Casey Cashier", (await new ApiClient(proxied.Urls.First() + "/pos/").LoginAsync("cashier@erppos.test", "secret123")).User.Name);
    }

    [Fact]
    public async Task Login_background_is_the_servers_artwork_url()
        => Assert.Equal(pos.Url + "/storage/branding/login.png", await new ApiClient(pos.Url).LoginBackgroundUrlAsync());

    [Fact]
    public async Task Catalog_searches_with_per_warehouse_stock_and_image_urls()
    {
        var api = await SignInAsync();
        // "wat-5" matches the SKU WAT-500 regardless of case. Warehouse 2 holds 20 bottles, and
        // ImageUrl is the server URL plus /storage/ plus the relative Image path.
        var water = Assert.Single(await api.ProductsAsync("wat-5", warehouseId: 2));
        Assert.Equal((20m, pos.Url + "/storage/products/water.png"), (water.Stock, water.ImageUrl));
        // Without a warehouse, stock is summed over all warehouses: 50 + 20 = 70. No test sells
        // water, so these numbers stay fixed.
        Assert.Equal(70m, Assert.Single(await api.ProductsAsync("Mineral")).Stock);

        // The server seeds two of each.
        Assert.Equal(2, (await api.CategoriesAsync()).Count);
        Assert.Equal(2, (await api.WarehousesAsync()).Count);
        Assert.Equal(2, (await api.CashAccountsAsync()).Count);
    }

    [Fact]
    public async Task Lookup_finds_a_barcode_and_reports_an_unknown_one_as_404()
    {
        var api = await SignInAsync();
        Assert.Equal("Orange Juice 1L", (await api.LookupAsync("4000000000028")).Name);
        // An unknown code is expected to surface as an ApiException with status 404, not as a null
        // product.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.LookupAsync("no such/code"))).StatusCode);
    }

    [Fact]
    public async Task Created_customer_is_found_and_a_blank_name_refused()
    {
        var api = await SignInAsync();
        // The blank email " " is expected to come back as null. "0199" matches only the new phone,
        // since the seeded customer's phone is 555-0101.
        var created = await api.CreateCustomerAsync("Lena Park", "555-0199", " ");
        Assert.Equal(created.Id, Assert.Single(await api.CustomersAsync("0199")).Id);
        Assert.Null(created.Email);

        // A blank name is refused with 422, and the errors are keyed by field name.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.CreateCustomerAsync(" ", null, null));
        Assert.Equal(["The name field is required."], ex.Validation!["name"]);
    }

    [Fact]
    public async Task Partly_paid_sale_is_outstanding_until_paid()
    {
        var api = await SignInAsync();
        // 2 × 3.50 + 1 × 2.25 = 9.25. Paying 5 leaves 4.25 due, so the status is partial.
        var sale = await SellAsync(api, 5m, Juice(2), new() { ProductId = 3, Quantity = 1, UnitPrice = 2.25m });
        Assert.Equal((9.25m, 5m, 4.25m, "partial"), (sale.Total, sale.Paid, sale.Due, sale.PaymentStatus));
        Assert.Contains(await api.RecentSalesAsync(), s => s.Id == sale.Id && s.Total == 9.25m);
        Assert.Equal(4.25m, Assert.Single(await api.OutstandingSalesAsync(), s => s.Id == sale.Id).Due);

        // 4.26 is one cent over the due amount and is refused. Paying exactly 4.25 brings the due
        // to 0, so the sale becomes paid and leaves the outstanding list.
        Assert.Equal(422, (await Assert.ThrowsAsync<ApiException>(() => api.RecordPaymentAsync(sale.Id, 4.26m, "cash", 1))).StatusCode);
        await api.RecordPaymentAsync(sale.Id, 4.25m, "cash", 1);
        Assert.DoesNotContain(await api.OutstandingSalesAsync(), s => s.Id == sale.Id);

        // Crisps are stocked only in warehouse 1, so warehouse 2 has 0 of them. Selling 1 fails on
        // the first line's quantity, reported under items.0.quantity.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.CreateSaleAsync(new CreateSaleRequest
        {
            WarehouseId = 2, PaymentMethod = "cash", Items = [new() { ProductId = 3, Quantity = 1, UnitPrice = 2.25m }]
        }));
        Assert.Equal(422, ex.StatusCode);
        Assert.True(ex.Validation!.ContainsKey("items.0.quantity"));
    }

    [Fact]
    public async Task Outstanding_merges_unpaid_and_partial_sales_of_the_signed_in_user_only()
    {
        // The manager's unpaid sale is made first, so the cashier's lists can be checked for
        // leaving it out.
        var others = await SellAsync(await SignInAsync("manager@erppos.test", "secret456"), 0m, Juice(1));
        var api = await SignInAsync();
        var unpaid = await SellAsync(api, 0m, Juice(1));
        var partial = await SellAsync(api, 1m, Juice(1));

        var outstanding = (await api.OutstandingSalesAsync()).Select(s => s.Id).ToList();
        // Intersect keeps the order of the outstanding list and drops sales from other tests. The
        // newer partial sale, with the higher id, is expected before the older unpaid one.
        Assert.Equal([partial.Id, unpaid.Id], outstanding.Intersect([unpaid.Id, partial.Id]));
        Assert.DoesNotContain(others.Id, outstanding);
        Assert.DoesNotContain(await api.RecentSalesAsync(), s => s.Id == others.Id);
    }

    [Fact]
    public async Task Return_refunds_at_the_sales_price_up_to_what_was_sold()
    {
        var api = await SignInAsync();
        var sale = await SellAsync(api, 7m, Juice(2));
        // Returning 1 of the 2 juices sold refunds 1 × 3.50 = 3.50.
        var refund = await api.CreateReturnAsync(new CreateReturnRequest { SaleId = sale.Id, CashAccountId = 1, Items = [new() { ProductId = 2, Quantity = 1 }] });
        Assert.Equal((sale.Id, 3.50m), (refund.SaleId, refund.Total));

        // Only 2 − 1 = 1 juice is left to return, so asking for 2 more is refused with 422.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.CreateReturnAsync(new CreateReturnRequest
        {
            SaleId = sale.Id, Items = [new() { ProductId = 2, Quantity = 2 }]
        }));
        Assert.Equal(422, ex.StatusCode);
    }

    [Fact]
    public async Task Invoice_comes_as_html_and_pdf()
    {
        var api = await SignInAsync();
        // One juice paid in full, so the invoice has a fixed number to look for.
        var sale = await SellAsync(api, 3.50m, Juice(1));
        Assert.Contains(sale.Number, await api.InvoiceHtmlAsync(sale.Id));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await api.InvoicePdfAsync(sale.Id)));
        // No sale has this id, so both invoice routes answer 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.InvoicePdfAsync(99999))).StatusCode);
    }

    [Fact]
    public async Task Missing_token_is_unauthorized_and_no_server_is_a_network_error()
    {
        // A client that never logged in sends no token and gets 401.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(pos.Url).CategoriesAsync());
        Assert.True(ex.IsUnauthorized);

        // Binding to port 0 and stopping at once leaves a port number with nothing listening.
        // Connecting to it fails at the network level, which must be reported as kind Network and
        // not as unauthorized.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var network = await Assert.ThrowsAsync<ApiException>(() => new ApiClient($"http://127.0.0.1:{closedPort}").CategoriesAsync());
        Assert.Equal(ApiErrorKind.Network, network.Kind);
        Assert.False(network.IsUnauthorized);
    }

    [Fact]
    public async Task Product_image_is_cached_on_disk()
    {
        var api = await SignInAsync();
        // Only the water matches WAT-500, and it is the one seeded product with an image.
        var url = Assert.Single(await api.ProductsAsync("WAT-500")).ImageUrl!;
        await ImageCache.CacheAsync(url);
        // The server runs in this process and serves /storage from the test's base directory. The
        // cached copy can therefore be compared byte for byte with the served file.
        var served = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "storage", "products", "water.png"));
        Assert.Equal(served, File.ReadAllBytes(ImageCache.LocalPath(url)!));
    }
}
