/*
 * Payment-account JSON: a Stripe receiving account that counts as valid unless the server says
 * otherwise, and a Square connection state whose provider defaults to "stripe".
 */
namespace ManagerDesktop.Models;

public class ReceiveAccount
{
    public string acct_stripe_account_id { get; set; } = "";
    public string acct_stripe_account_email { get; set; } = "";
    public bool acct_stripe_account_valid { get; set; } = true;
}

public class SquareAccount
{
    public bool available { get; set; }
    public bool connected { get; set; }
    public string square_merchant_id { get; set; } = "";
    public string square_location_id { get; set; } = "";
    public string payment_provider { get; set; } = "stripe";
}
