using ManagerDesktop.Models;

namespace ManagerDesktop.Ava.Pages;

/// <summary>A dish as the grid would save it, held locally instead of sent to the server.</summary>
/// <remarks>A missing server description counts as empty when compared.</remarks>
public sealed record DishChange(string Name, string Description, uint Price, string CategoryId, int SortOrder)
{
    /// <summary>
    /// Every change is sent as available, whatever the server row held.
    /// </summary>
    public object Body => new
    {
        name = Name,
        description = Description,
        price = Price,
        category_id = CategoryId,
        available = true,
        sort_order = SortOrder,
    };

    /// <summary>
    /// An unavailable server row never matches, so the change is kept and Save sends the row back
    /// as available.
    /// </summary>
    public bool Matches(MenuItem server) =>
        Name == server.name
        && Description == (server.description ?? "")
        && Price == server.price
        && CategoryId == server.category_id
        && SortOrder == server.sort_order
        && server.available;

    /// A copy of the row with this change applied; it always comes out available.
    public MenuItem ApplyTo(MenuItem row)
    {
        MenuItem copy = Copy(row);
        copy.name = Name;
        copy.description = Description;
        copy.price = Price;
        copy.category_id = CategoryId;
        copy.sort_order = SortOrder;
        copy.available = true;
        return copy;
    }

    /// <summary>
    /// A separate instance, so later changes to a shown row, such as clearing category_id, leave
    /// the server list as it was.
    /// </summary>
    public static MenuItem Copy(MenuItem row) => new()
    {
        id = row.id, restaurant_id = row.restaurant_id, name = row.name,
        description = row.description, price = row.price, image_url = row.image_url,
        available = row.available, category_id = row.category_id, sort_order = row.sort_order,
        created_at = row.created_at, updated_at = row.updated_at, sold_out = row.sold_out,
        sold_out_until = row.sold_out_until, sold_out_rest_of_day = row.sold_out_rest_of_day,
    };
}

public sealed record CategoryChange(string Name, int SortOrder)
{
    public object Body => new { name = Name, sort_order = SortOrder };

    public bool Matches(Category server) => Name == server.name && SortOrder == server.sort_order;

    /// The shown row under a server id that may not exist yet.
    public Category ApplyTo(string id) => new() { id = id, name = Name, sort_order = SortOrder };
}

/// A photo held until the next save.
public sealed record MenuPhoto(byte[] Bytes, string FileName);
