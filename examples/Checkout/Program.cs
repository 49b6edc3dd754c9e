// One sale at the till through the client core:
// dotnet run --project examples/Checkout -- <server-url> <email> <password> <paid-amount> <barcode>...
using System.Globalization;
using ErpPos.Models;
using ErpPos.Services;
using ErpPos.ViewModels;

// Needs the server URL, email, password, paid amount and at least one barcode; fewer arguments
// print usage and exit with code 2 before anything touches the network.
if (args.Length < 5)
{
    Console.Error.WriteLine("usage: Checkout <server-url> <email> <password> <paid-amount> <barcode>...");
    return 2;
}
try
{
    var state = AppState.Current;
    // A fresh client only logs in. SignIn then stores the URL, token and user in the shared
    // AppState, and every later call goes through state.Api.
    var login = await new ApiClient(args[0]).LoginAsync(args[1], args[2]);
    state.SignIn(args[0], login.Token, login.User);
    var api = state.Api!;
    var warehouses = await api.WarehousesAsync();
    var accounts = await api.CashAccountsAsync();
    // The first warehouse and the first cash account are taken as they come. An empty list throws
    // an index error, which is not an ApiException and so escapes the catch below.
    state.Warehouse = warehouses[0];
    state.CashAccount = accounts[0];
    Console.WriteLine($"Signed in as {login.User.Name} at {state.Warehouse.Name}, paying into {state.CashAccount.Name}.");

    var products = await api.ProductsAsync(warehouseId: state.Warehouse.Id);
    // The catalog, categories, warehouses and accounts are saved together with product images, so
    // the till can show them offline.
    CatalogCache.Save(new CatalogCache.Snapshot
    {
        BaseUrl = state.BaseUrl, Products = products, Categories = await api.CategoriesAsync(), Warehouses = warehouses, Accounts = accounts
    });
    ImageCache.CacheAll(products.Select(p => p.ImageUrl));
    Console.WriteLine($"Saved {products.Count} products for offline use.");

    var tab = new CartTab { Index = 1, IsActive = true };
    var items = new List<SaleItemRequest>();
    foreach (var code in args.Skip(4))
    {
        var product = await api.LookupAsync(code, state.Warehouse.Id);
        Console.WriteLine($"  {product.Name}  {product.Price:0.00}");
        // Scanning a barcode that is already in the cart raises that line's quantity instead of
        // adding a line. For example, barcodes A A B give two lines with quantities 2 and 1, and
        // tab.Count becomes 2.
        var line = items.Find(i => i.ProductId == product.Id);
        if (line != null) line.Quantity++;
        else items.Add(new SaleItemRequest { ProductId = product.Id, Quantity = 1, UnitPrice = product.Price });
        tab.Count = items.Count;
    }
    Console.WriteLine($"Cart {tab.Index}: {tab.Count} lines");

    // The paid amount is parsed with the invariant culture, so "12.50" reads the same under any
    // locale. A malformed amount throws FormatException, which the catch does not handle.
    var sale = await api.CreateSaleAsync(new CreateSaleRequest
    {
        WarehouseId = state.Warehouse.Id, CashAccountId = state.CashAccount.Id, PaymentMethod = "cash",
        PaidAmount = decimal.Parse(args[3], CultureInfo.InvariantCulture), Items = items
    });
    Console.WriteLine($"Sale {sale.Number}: total {sale.Total:0.00}, paid {sale.Paid:0.00}, due {sale.Due:0.00} ({sale.PaymentStatus})");
    return 0;
}
catch (ApiException ex)
{
    // Any API error, whether validation, authorization or network, prints one flattened message
    // and exits with code 1.
    Console.Error.WriteLine(ex.FlattenedValidation);
    return 1;
}
