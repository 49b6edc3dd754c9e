// Stand-in for the POS server, which can't be had here: a minimal API over in-memory data seeded at
// start, with the routes that ErpPos.Services.ApiClient calls. It is not the real server.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ErpPos.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;

namespace ErpPos.Stubs;

public static class PosServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    private sealed record User(long Id, string Name, string Email, string Password);

    private sealed class Sale : SaleSummary
    {
        public long UserId, WarehouseId;
        public List<SaleItemRequest> Items = new();
        public Dictionary<long, decimal> Returned = new();
    }

    /// <summary>The app with freshly seeded data; args as on the command line (--urls).</summary>
    public static WebApplication Build(string[] args)
    {
        var storage = Path.Combine(AppContext.BaseDirectory, "storage");
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();

        User[] users = [new(1, "Casey Cashier", "cashier@erppos.test", "secret123"), new(2, "Morgan Manager", "manager@erppos.test", "secret456")];
        Warehouse[] warehouses = [new() { Id = 1, Name = "Main Store" }, new() { Id = 2, Name = "Back Store" }];
        CashAccount[] accounts = [new() { Id = 1, Name = "Cash Drawer" }, new() { Id = 2, Name = "Bank" }];
        Category[] categories = [new() { Id = 1, Name = "Drinks" }, new() { Id = 2, Name = "Snacks" }];
        Product[] products =
        [
            new() { Id = 1, Name = "Mineral Water 500ml", Sku = "WAT-500", Barcode = "4000000000011", Price = 1.20m, CategoryId = 1, Image = "products/water.png" },
            new() { Id = 2, Name = "Orange Juice 1L", Sku = "OJ-1000", Barcode = "4000000000028", Price = 3.50m, CategoryId = 1 },
            new() { Id = 3, Name = "Salted Crisps", Sku = "CR-150", Barcode = "4000000000035", Price = 2.25m, CategoryId = 2 },
        ];
        // Stock by product id, then warehouse id; the crisps are stocked in the main store only.
        var stock = new Dictionary<long, Dictionary<long, decimal>>
        {
            [1] = new() { [1] = 50, [2] = 20 }, [2] = new() { [1] = 30, [2] = 10 }, [3] = new() { [1] = 5 }
        };
        var customers = new List<CustomerSummary>
        {
            new() { Id = 1, Name = "Anna Berg", Phone = "555-0101" }, new() { Id = 2, Name = "Omar Haddad", Email = "omar@example.test" }
        };
        var sales = new List<Sale>();
        var tokens = new Dictionary<string, User>();
        var returns = 0;
        var gate = new SemaphoreSlim(1);

        // A PathBase setting (e.g. --PathBase /pos) serves everything under that path only, as behind a proxy.
        var pathBase = new PathString(app.Configuration["PathBase"]);
        app.UsePathBase(pathBase);
        // One request at a time over the in-memory data; /api/ routes but the two public ones need a token.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.PathBase != pathBase)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            await gate.WaitAsync();
            try
            {
                var path = ctx.Request.Path.Value ?? "";
                if (path.StartsWith("/api/") && path is not ("/api/auth/login" or "/api/pos/login-background"))
                {
                    var auth = ctx.Request.Headers.Authorization.ToString();
                    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth[7..], out var user))
                    {
                        ctx.Response.StatusCode = 401;
                        await ctx.Response.WriteAsJsonAsync(new { message = "Unauthenticated." });
                        return;
                    }
                    ctx.Items["user"] = user;
                }
                await next();
            }
            finally { gate.Release(); }
        });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(storage), RequestPath = "/storage" });
        app.UseRouting();

        app.MapPost("/api/auth/login", (LoginRequest r) =>
        {
            var blank = new[] { ("email", r.Email), ("password", r.Password), ("device_name", r.DeviceName) }
                .Where(f => string.IsNullOrWhiteSpace(f.Item2))
                .Select(f => (f.Item1, $"The {f.Item1.Replace('_', ' ')} field is required.")).ToArray();
            if (blank.Length > 0) return Invalid(blank);
            var user = users.FirstOrDefault(u => u.Email.Equals(r.Email.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == r.Password);
            if (user == null) return Invalid(("email", "These credentials do not match our records."));
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
            tokens[token] = user;
            return Results.Ok(new LoginResponse { Token = token, User = new() { Id = user.Id, Name = user.Name, Email = user.Email } });
        });

        app.MapGet("/api/pos/login-background", (HttpRequest req) =>
            new { url = app.Configuration["LoginBackground"] is { Length: > 0 } file ? $"{req.Scheme}://{req.Host}{req.PathBase}/storage/{file}" : null });

        app.MapGet("/api/products", ([FromQuery(Name = "per_page")] int? perPage, string? search, [FromQuery(Name = "warehouse_id")] long? warehouseId) =>
            Page(products.Where(p => Matches(search, p.Name, p.Sku, p.Barcode)).Select(p => WithStock(p, warehouseId)), perPage));

        app.MapGet("/api/products/lookup/{code}", (string code, [FromQuery(Name = "warehouse_id")] long? warehouseId) =>
            products.FirstOrDefault(p => p.Barcode == code || p.Sku == code) is { } p
                ? Results.Ok(WithStock(p, warehouseId))
                : Results.Json(new { message = $"No product has the barcode or SKU \"{code}\"." }, statusCode: 404));

        app.MapGet("/api/categories", () => categories);
        app.MapGet("/api/warehouses", () => warehouses);
        app.MapGet("/api/accounting/accounts", () => accounts);

        app.MapGet("/api/customers", ([FromQuery(Name = "per_page")] int? perPage, string? search) =>
            Page(customers.Where(c => Matches(search, c.Name, c.Phone, c.Email)), perPage));

        app.MapPost("/api/customers", (CreateCustomerRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name)) return Invalid(("name", "The name field is required."));
            var customer = new CustomerSummary { Id = customers.Count + 1, Name = r.Name.Trim(), Phone = r.Phone, Email = r.Email };
            customers.Add(customer);
            return Results.Created($"/api/customers/{customer.Id}", customer);
        });

        app.MapPost("/api/sales", (CreateSaleRequest r, HttpContext ctx) =>
        {
            if (warehouses.All(w => w.Id != r.WarehouseId)) return Invalid(("warehouse_id", "The selected warehouse is invalid."));
            if (r.Items.Count == 0) return Invalid(("items", "The sale has no items."));
            for (var i = 0; i < r.Items.Count; i++)
            {
                var item = r.Items[i];
                if (!stock.TryGetValue(item.ProductId, out var held)) return Invalid(($"items.{i}.product_id", "The selected product is invalid."));
                if (item.Quantity <= 0) return Invalid(($"items.{i}.quantity", "The quantity must be above 0."));
                var left = held.GetValueOrDefault(r.WarehouseId);
                if (r.Items.Where(x => x.ProductId == item.ProductId).Sum(x => x.Quantity) > left)
                    return Invalid(($"items.{i}.quantity", $"Only {left} in stock in this warehouse."));
            }
            foreach (var item in r.Items) stock[item.ProductId][r.WarehouseId] -= item.Quantity;
            var sale = new Sale
            {
                Id = sales.Count + 1, UserId = SignedInUserId(ctx), WarehouseId = r.WarehouseId, Items = r.Items,
                CustomerName = customers.FirstOrDefault(c => c.Id == r.CustomerId)?.Name, CreatedAt = DateTime.UtcNow,
                Total = r.Items.Sum(x => x.Quantity * x.UnitPrice)
            };
            sale.Number = $"INV-{sale.Id:D5}";
            Settle(sale, Math.Min(r.PaidAmount, sale.Total));
            sales.Add(sale);
            return Results.Created($"/api/sales/{sale.Id}", sale);
        });

        app.MapGet("/api/sales", (HttpContext ctx, int? mine, [FromQuery(Name = "payment_status")] string? status, [FromQuery(Name = "per_page")] int? perPage) =>
        {
            var me = SignedInUserId(ctx);
            return Page(sales.Where(s => (mine != 1 || s.UserId == me) && (status == null || s.PaymentStatus == status))
                .OrderByDescending(s => s.Id), perPage);
        });

        app.MapPost("/api/sales/{id:long}/payments", (long id, RecordPaymentRequest r) =>
        {
            if (sales.FirstOrDefault(s => s.Id == id) is not { } sale) return SaleNotFound(id);
            if (r.Amount <= 0 || r.Amount > sale.Due) return Invalid(("amount", $"The amount must be above 0 and at most the due {sale.Due}."));
            Settle(sale, sale.Paid + r.Amount);
            return Results.Ok(sale);
        });

        app.MapPost("/api/sales/returns", (CreateReturnRequest r) =>
        {
            if (sales.FirstOrDefault(s => s.Id == r.SaleId) is not { } sale) return Invalid(("sale_id", "The selected sale is invalid."));
            for (var i = 0; i < r.Items.Count; i++)
            {
                var item = r.Items[i];
                var left = sale.Items.Where(x => x.ProductId == item.ProductId).Sum(x => x.Quantity) - sale.Returned.GetValueOrDefault(item.ProductId);
                if (item.Quantity <= 0 || r.Items.Where(x => x.ProductId == item.ProductId).Sum(x => x.Quantity) > left)
                    return Invalid(($"items.{i}.quantity", $"At most {left} of this product can be returned."));
            }
            foreach (var item in r.Items)
            {
                sale.Returned[item.ProductId] = sale.Returned.GetValueOrDefault(item.ProductId) + item.Quantity;
                stock[item.ProductId][sale.WarehouseId] += item.Quantity;
            }
            var refund = r.Items.Sum(x => x.Quantity * sale.Items.First(s => s.ProductId == x.ProductId).UnitPrice);
            return Results.Created($"/api/sales/returns/{++returns}", new ReturnResult { Id = returns, SaleId = sale.Id, Total = refund });
        });

        app.MapGet("/api/sales/{id:long}/invoice-html", (long id) => sales.FirstOrDefault(s => s.Id == id) is { } sale
            ? Results.Content($"<html><body>{string.Concat(InvoiceLines(sale).Select(l => $"<p>{WebUtility.HtmlEncode(l)}</p>"))}</body></html>", "text/html")
            : SaleNotFound(id));

        app.MapGet("/api/sales/{id:long}/invoice-pdf", (long id) => sales.FirstOrDefault(s => s.Id == id) is { } sale
            ? Results.File(Pdf(InvoiceLines(sale)), "application/pdf")
            : SaleNotFound(id));

        return app;

        Product WithStock(Product p, long? warehouseId) => new()
        {
            Id = p.Id, Name = p.Name, Sku = p.Sku, Barcode = p.Barcode, Price = p.Price, CategoryId = p.CategoryId, Image = p.Image,
            Stock = warehouseId is { } w ? stock[p.Id].GetValueOrDefault(w) : stock[p.Id].Values.Sum()
        };

        List<string> InvoiceLines(Sale sale) =>
        [
            $"Invoice {sale.Number}",
            .. sale.Items.Select(x => $"{products.First(p => p.Id == x.ProductId).Name}  {x.Quantity} x {x.UnitPrice:0.00} = {x.Quantity * x.UnitPrice:0.00}"),
            $"Total {sale.Total:0.00}", $"Paid {sale.Paid:0.00}", $"Due {sale.Due:0.00}"
        ];
    }

    private static long SignedInUserId(HttpContext ctx) => ((User)ctx.Items["user"]!).Id;

    private static bool Matches(string? search, params string?[] fields)
        => string.IsNullOrEmpty(search) || fields.Any(f => f?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

    private static object Page<T>(IEnumerable<T> rows, int? perPage)
    {
        var all = rows.ToList();
        var size = perPage ?? 15;
        return new { data = all.Take(size), current_page = 1, per_page = size, total = all.Count };
    }

    private static void Settle(Sale sale, decimal paid)
    {
        sale.Paid = paid;
        sale.Due = sale.Total - paid;
        sale.PaymentStatus = sale.Due == 0 ? "paid" : paid > 0 ? "partial" : "unpaid";
    }

    private static IResult Invalid(params (string Field, string Text)[] errors) => Results.Json(
        new { message = errors[0].Text, errors = errors.ToDictionary(e => e.Field, e => new[] { e.Text }) }, statusCode: 422);

    private static IResult SaleNotFound(long id) => Results.Json(new { message = $"Sale {id} not found." }, statusCode: 404);

    /// <summary>A one-page PDF showing the lines in Helvetica.</summary>
    private static byte[] Pdf(List<string> lines)
    {
        var text = string.Join("\n", lines.Select((l, i) =>
            $"BT /F1 12 Tf 50 {790 - 18 * i} Td ({l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) Tj ET"));
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(text)} >>\nstream\n{text}\nendstream"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
