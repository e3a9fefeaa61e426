/*
 * Mutable order-list view state: page, optional day (null when unset), target, sort.
 */
using System;

namespace ManagerDesktop.Ava.Pages;
public sealed class OrdersView
{
    public int Page = 0;
    public DateTime? Day = null;
    public string Target;
    public string Sort = OrdersPage.DefaultSort;
}
