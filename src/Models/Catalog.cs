/*
 * Catalog records read from the server (products, categories, warehouses, cash accounts,
 * customers) and the body for creating a customer. Default property names are used except
 * category_id. Nullable fields stay null when the JSON leaves them out. Prices and stock are
 * decimal, so money and quantities such as 1.20 keep exact values.
 */
using System.Text.Json.Serialization;

namespace ErpPos.Models;

public sealed class Product
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    /// <summary>
    /// Decimal rather than double, so sums like 2 × 3.50 + 2.25 come out exactly 9.25.
    /// </summary>
    public decimal Price { get; set; }
    public decimal Stock { get; set; }
    [JsonPropertyName("category_id")] public long? CategoryId { get; set; }
    /// <summary>The server's relative storage path.</summary>
    public string? Image { get; set; }
    /// <summary>Absolute URL set by ApiClient.ProductsAsync; never sent by the server.</summary>
    public string? ImageUrl { get; set; }
}

public sealed class Category
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class Warehouse
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class CashAccount
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class CustomerSummary
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
}

public sealed class CreateCustomerRequest
{
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
}
