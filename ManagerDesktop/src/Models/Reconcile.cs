/*
 * Shapes for comparing order and served records by day. Summaries give each day in a from–to range
 * a row count and a uint checksum. Manifests list one day's individual orders or served rows with
 * their times. ServedRow is a full served-item record with staff, order, item, table and chef
 * names.
 */
using System.Collections.Generic;

namespace ManagerDesktop.Models;

public class DaySummaryRow
{
    public string day { get; set; } = "";
    public long orders { get; set; }
    /// <summary>
    /// This is unsigned 32-bit, so it holds 0 to 4294967295 and no negative value.
    /// </summary>
    public uint  checksum { get; set; }
}

public class DaySummaryResponse
{
    public string from { get; set; } = "";
    public string to { get; set; } = "";
    public List<DaySummaryRow> days { get; set; } = new();
}

public class ManifestOrder
{
    public string order_id { get; set; } = "";
    public DateTime created_at { get; set; }
    public string status { get; set; } = "";
    public DateTime updated_at { get; set; }
    public long total { get; set; }
}

public class DayManifestResponse
{
    public string day { get; set; } = "";
    public List<ManifestOrder> orders { get; set; } = new();
}

public class ServedDaySummaryRow
{
    public string day { get; set; } = "";
    public long served { get; set; }
    public uint checksum { get; set; }
}

public class ServedDaySummaryResponse
{
    public string from { get; set; } = "";
    public string to { get; set; } = "";
    public List<ServedDaySummaryRow> days { get; set; } = new();
}

/// <summary>
/// This holds only an id and a time, a narrower view than ServedRow for matching one day's rows.
/// </summary>
public class ServedManifestRow
{
    public string id { get; set; } = "";
    public DateTime served_at { get; set; }
}

public class ServedManifestResponse
{
    public string day { get; set; } = "";
    public List<ServedManifestRow> rows { get; set; } = new();
}

public class ServedRow
{
    public string id { get; set; } = "";
    public long restaurant_id { get; set; }
    public string staff_name { get; set; } = "";
    public string order_id { get; set; } = "";
    public string order_item_id { get; set; } = "";
    public string order_item_name { get; set; } = "";
    public DateTime served_at { get; set; }
    public string table_name { get; set; } = "";
    public string chef_name { get; set; } = "";
}
