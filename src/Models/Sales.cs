/*
 * Request and response bodies for selling, taking later payments and returning goods, with
 * snake_case names mapped through JsonPropertyName. A sale is sent as one CreateSaleRequest
 * holding its item lines and is answered with a SaleResult. SaleSummary extends SaleResult, so
 * sale lists carry the same money fields plus customer name and creation time. Payments and
 * returns refer back to a sale by its id.
 */
using System.Text.Json.Serialization;

namespace ErpPos.Models;

public sealed class CreateSaleRequest
{
    [JsonPropertyName("warehouse_id")] public long WarehouseId { get; set; }
    [JsonPropertyName("customer_id")] public long? CustomerId { get; set; }
    [JsonPropertyName("cash_account_id")] public long? CashAccountId { get; set; }
    [JsonPropertyName("payment_method")] public string PaymentMethod { get; set; } = "";
    /// <summary>
    /// Can be less than the total. In the tests, a 9.25 sale paid with 5 comes back with Paid 5,
    /// Due 4.25 and status "partial".
    /// </summary>
    [JsonPropertyName("paid_amount")] public decimal PaidAmount { get; set; }
    public List<SaleItemRequest> Items { get; set; } = new();
}

public sealed class SaleItemRequest
{
    [JsonPropertyName("product_id")] public long ProductId { get; set; }
    /// <summary>
    /// Decimal, so a line can hold a fractional quantity. A repeated product can also appear as one
    /// line with a higher quantity instead of two lines.
    /// </summary>
    public decimal Quantity { get; set; }
    /// <summary>
    /// The price is sent with each line; in the tests, two juices at 3.50 make a 7.00 line.
    /// </summary>
    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
}

public class SaleResult
{
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public decimal Due { get; set; }
    /// <summary>"paid", "partial" or "unpaid".</summary>
    [JsonPropertyName("payment_status")] public string PaymentStatus { get; set; } = "";
}

/// <summary>
/// Inherits Id, Number, Total, Paid, Due and PaymentStatus, so list entries can be read like a
/// fresh SaleResult.
/// </summary>
public class SaleSummary : SaleResult
{
    [JsonPropertyName("customer_name")] public string? CustomerName { get; set; }
    [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
}

public sealed class RecordPaymentRequest
{
    public decimal Amount { get; set; }
    public string Method { get; set; } = "";
    [JsonPropertyName("cash_account_id")] public long? CashAccountId { get; set; }
}

public sealed class CreateReturnRequest
{
    [JsonPropertyName("sale_id")] public long SaleId { get; set; }
    [JsonPropertyName("cash_account_id")] public long? CashAccountId { get; set; }
    public List<ReturnItemRequest> Items { get; set; } = new();
}

/// <summary>
/// Carries no price; the request only names the product and how many come back.
/// </summary>
public sealed class ReturnItemRequest
{
    [JsonPropertyName("product_id")] public long ProductId { get; set; }
    public decimal Quantity { get; set; }
}

public sealed class ReturnResult
{
    public long Id { get; set; }
    [JsonPropertyName("sale_id")] public long SaleId { get; set; }
    /// <summary>The refund.</summary>
    public decimal Total { get; set; }
}
