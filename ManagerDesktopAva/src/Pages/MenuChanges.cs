using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ManagerDesktop.Models;

namespace ManagerDesktop.Ava.Pages;

/// <summary>What the grid is currently showing rather than the server: edits captured locally and
/// confirmed together with Save. Keyed by item id, insertion order kept so the rows do not shuffle.</summary>
public sealed class MenuChanges
{
    public const string NewPrefix = "new-";

    /// <summary>
    /// Never reset, not even by Clear, so a placeholder id is not handed out twice by one instance.
    /// The first id is "new-1".
    /// </summary>
    private int _newCount;
    public static bool IsNew(string id) => id is not null && id.StartsWith(NewPrefix, StringComparison.Ordinal);

    public Held<DishChange> Items { get; } = new();
    public Held<CategoryChange> Categories { get; } = new();

    /// Ids of server rows deleted locally, held until Save.
    public List<string> DeletedItems { get; } = new();
    public List<string> DeletedCategories { get; } = new();

    public Held<MenuPhoto> Photos { get; } = new();

    public bool Any => Items.Count > 0 || Categories.Count > 0
        || Photos.Count > 0 || DeletedItems.Count > 0 || DeletedCategories.Count > 0;

    /// A placeholder id for a row the server does not have yet; the prefix keeps it apart from
    /// the server's ids.
    public string NextNewId() => NewPrefix + ++_newCount;

    public void Clear()
    {
        Items.Clear();
        Categories.Clear();
        DeletedItems.Clear();
        DeletedCategories.Clear();
        Photos.Clear();
    }

    /// A change that matches what the server has is dropped rather than held as an edit.
    public void PutDish(string id, DishChange dish, MenuItem? server)
    {
        // With no server row the change is always held. A change equal to the server row is
        // removed so that it does not make Any true.
        if (server is not null && dish.Matches(server)) Items.Remove(id);
        else Items.Put(id, dish);
    }

    public void PutCategory(string id, CategoryChange category, Category? server)
    {
        if (server is not null && category.Matches(server)) Categories.Remove(id);
        else Categories.Put(id, category);
    }

    /// Deleting an unsaved row drops it outright, including any photo it was carrying.
    public void DeleteDish(string id)
    {
        Items.Remove(id);
        Photos.Remove(id);
        // Placeholder ids are never listed because the server has nothing to delete. The Contains
        // check keeps a repeated delete from adding the id twice.
        if (!IsNew(id) && !DeletedItems.Contains(id)) DeletedItems.Add(id);
    }

    /// Held dish changes filed under the category are moved to Uncategorised; only a category the
    /// server has is recorded as deleted.
    public void DeleteCategory(string id)
    {
        Categories.Remove(id);
        // Runs before the id is recorded, and runs for new categories too, so no held dish points
        // at a category that is gone.
        Refile(id, null);
        if (!IsNew(id) && !DeletedCategories.Contains(id)) DeletedCategories.Add(id);
    }

    /// Refiling the item changes that are waiting on Save, which otherwise still credit it to
    /// `newId` and would resave it there.
    public void CategorySaved(string newId, string savedId)
    {
        Categories.Remove(newId);
        Refile(newId, savedId);
    }

    public void DishSaved(string newId, string savedId)
    {
        Items.Remove(newId);
        // Moves the photo to the server id so it stays attached once the placeholder id is gone.
        if (Photos.TryGet(newId, out MenuPhoto photo))
        {
            Photos.Remove(newId);
            Photos.Put(savedId, photo);
        }
    }

    private void Refile(string fromCategory, string? toCategory)
    {
        // All returns a copied list, so calling Put inside the loop is allowed. Put on an id that
        // is already held keeps the row's position.
        foreach ((string id, DishChange change) in Items.All)
        {
            if (change.CategoryId != fromCategory) continue;
            Items.Put(id, change with { CategoryId = toCategory });
        }
    }

    /// Server order first, with the held change where there is one and deleted categories left
    /// out; new categories follow in the order they were added.
    public List<Category> ShownCategories(IEnumerable<Category> server)
    {
        var shown = new List<Category>();
        foreach (Category category in server)
        {
            if (DeletedCategories.Contains(category.id)) continue;
            shown.Add(Categories.TryGet(category.id, out CategoryChange change)
                ? change.ApplyTo(category.id) : Copy(category));
        }
        foreach ((string id, CategoryChange change) in Categories.All)
        {
            // Ids the server knows were already placed in the first loop, so only placeholders are
            // appended here.
            if (IsNew(id)) shown.Add(change.ApplyTo(id));
        }
        return shown;
    }

    public List<MenuItem> ShownItems(IEnumerable<MenuItem> server)
    {
        var shown = new List<MenuItem>();
        foreach (MenuItem row in server)
        {
            if (DeletedItems.Contains(row.id)) continue;

            MenuItem item = Items.TryGet(row.id, out DishChange change)
                ? change.ApplyTo(row) : DishChange.Copy(row);

            // The server row still carries the deleted category until Save. It is shown as
            // uncategorised in the meantime.
            if (item.category_id is not null && DeletedCategories.Contains(item.category_id))
                item.category_id = null;
            shown.Add(item);
        }
        foreach ((string id, DishChange change) in Items.All)
        {
            // A new row starts blank except for its id, so fields the change does not set keep
            // their defaults.
            if (IsNew(id)) shown.Add(change.ApplyTo(new MenuItem { id = id }));
        }
        return shown;
    }

    private static Category Copy(Category c) => new()
    {
        id = c.id, name = c.name, sort_order = c.sort_order,
    };

    public sealed class Held<T> where T : class
    {
        private readonly List<string> _order = new();
        private readonly Dictionary<string, T> _byId = new();

        public int Count => _order.Count;

        public bool TryGet(string id, [MaybeNullWhen(false)] out T value) => _byId.TryGetValue(id, out value);

        public void Put(string id, T value)
        {
            // Replacing a held value keeps its original position. Only a first Put appends the id.
            if (!_byId.ContainsKey(id)) _order.Add(id);
            _byId[id] = value;
        }

        public void Remove(string id)
        {
            // The order list is touched only when the dictionary had the id, which keeps the two
            // in step.
            if (_byId.Remove(id)) _order.Remove(id);
        }

        public void Clear()
        {
            _order.Clear();
            _byId.Clear();
        }

        /// Insertion order rather than the dictionary's, which is not stable.
        public List<(string id, T value)> All =>
            _order.Select(id => (id, _byId[id])).ToList();
    }
}
