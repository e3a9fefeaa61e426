/*
 * Print ticket JSON: order identity, a takeaway flag, destination and notes, and the placed time
 * both as a DateTime with its timezone name and as text. It also carries pickup text, a reprint
 * flag and item lines with quantity and notes.
 */
namespace ManagerDesktop.Models;

public class PrintTicket
{
    public string restaurant_name { get; set; } = "";
    public string order_id { get; set; } = "";
    public int? order_number { get; set; }
    public bool is_takeaway { get; set; }
    public string destination { get; set; } = "";
    public string notes { get; set; } = "";
    public string timezone { get; set; } = "";
    public DateTime placed_at { get; set; }
    public string placed_at_text { get; set; } = "";
    public string pickup_at_text { get; set; } = "";
    public bool reprint { get; set; }
    public List<PrintTicketItem> items { get; set; } = new();
}

public class PrintTicketItem
{
    public int quantity { get; set; }
    public string name { get; set; } = "";
    public string notes { get; set; } = "";
}
