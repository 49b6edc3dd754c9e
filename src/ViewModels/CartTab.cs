namespace ErpPos.ViewModels;

/// <summary>
/// Tab header state for one of the concurrent sales in the POS: its position,
/// how many items its cart holds, and whether it is the active tab.
/// </summary>
public sealed class CartTab : ObservableObject
{
    public int Index { get; init; }

    private int _count;
    /// <summary>
    /// HasItems is derived from Count, so it is announced only when the stored count actually
    /// changes; SetField returning false on an equal value skips the extra notification.
    /// </summary>
    public int Count { get => _count; set { if (SetField(ref _count, value)) OnPropertyChanged(nameof(HasItems)); } }
    public bool HasItems => _count > 0;

    private bool _isActive;
    public bool IsActive { get => _isActive; set => SetField(ref _isActive, value); }
}
