using System;

namespace ManagerDesktop.Services;

/// <summary>
/// Customer-facing URLs, in one place.
///
/// The store site lives at <c>{StoreBase}/{restaurant}</c>, and a table's menu on it at
/// <c>{StoreBase}/{restaurant}/menu/{tableId}</c>.
///
/// Building a store URL by hand-concatenating the customer-app URL is the trap this
/// class exists to prevent: when customer_url ended in "/menu", that produced
/// "…/menu/store/{restaurant}".
/// </summary>
public static class PublicUrls
{
    /// <summary>
    /// Host + path the store lives at, without restaurant or trailing slash.
    /// Derived from the configured customer URL, with a trailing "/menu" removed, or from
    /// the website host when no customer URL is set.
    /// </summary>
    public static string StoreBase
    {
        get
        {
            // Strip any trailing slash first, otherwise a value ending in "/menu/"
            // never matches "/menu" below.
            var customer = (ApiService.CustomerAppUrl ?? "").Trim().TrimEnd('/');
            // With no customer URL the store hangs off the website origin; if that is empty too,
            // the result is just "/store".
            if (customer.Length == 0)
                return WebsiteOrigin + "/store";

            return StripMenu(customer) + "/store";
        }
    }

    /// <summary>The customer URL without a trailing "/menu" segment, if it has one.</summary>
    private static string StripMenu(string customer)
    {
        return customer.EndsWith("/menu", StringComparison.OrdinalIgnoreCase)
            ? customer[..^"/menu".Length]
            : customer;
    }

    /// <summary>The public store page for a restaurant: {StoreBase}/{url}.</summary>
    public static string Store(string restaurantUrl)
        => $"{StoreBase}/{restaurantUrl}";

    /// <summary>
    /// One table's order menu on the store site — {StoreBase}/{url}/menu/{tableId}.
    /// </summary>
    public static string TableMenu(string restaurantUrl, object tableId)
        => $"{Store(restaurantUrl)}/menu/{tableId}";

    /// <summary>
    /// Scheme, host and any non-default port of the API URL: "https://qr.example.com".
    ///
    /// Empty when no API URL is set or it is not an absolute URL.
    /// </summary>
    public static string WebsiteOrigin
    {
        get
        {
            var raw = (ApiService.BaseUrl ?? "").Trim();
            if (raw.Length == 0)
                return "";

            return Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                ? uri.GetLeftPart(UriPartial.Authority)
                : "";
        }
    }
}
