using System.ComponentModel;
using Avalonia.Media.Imaging;
using ManagerDesktop.Models;

namespace ManagerDesktop.Ava.Pages;

public class MenuItemVM : MenuItem, INotifyPropertyChanged
{
    public string CategoryName { get; set; } = "Uncategorised";

    /// False while the id is still a placeholder the server has not replaced.
    public bool IsSaved => !MenuChanges.IsNew(id);

    /// The first character of the name, empty when there is none.
    public string Initial => string.IsNullOrEmpty(name)
        ? ""
        : System.Globalization.StringInfo.GetNextTextElement(name);

    private Bitmap? _thumbnail;

    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Assigning the same bitmap again raises no event.
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        }
    }

    /// <summary>
    /// Hides the base member. Handlers subscribed through the base type do not receive these
    /// notifications.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    /// Copies the three sold-out fields from the change and notifies the bindings that read them.
    public void SetSoldOut(SoldOutChange state)
    {
        sold_out = state.sold_out;
        sold_out_until = state.sold_out_until;
        sold_out_rest_of_day = state.sold_out_rest_of_day;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(sold_out)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(sold_out_until)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SoldOutDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSoldOut)));
    }
}

public class CategoryVM : Category
{
    public int ItemCount { get; set; }
}
