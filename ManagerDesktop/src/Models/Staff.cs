/*
 * Staff accounts, their password reveal state, seat usage and login sessions, plus the reply when
 * a login hits a session limit. StaffMember mixes server fields with two JSON-ignored properties,
 * ShownPassword and ShownSameAsManager, which the UI sets locally. Their setters raise change
 * events for every display property derived from them.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ManagerDesktop.Models;

public class StaffMember : INotifyPropertyChanged
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string username { get; set; } = "";
    public string email { get; set; } = "";
    public string role { get; set; } = "";
    public bool can_print { get; set; }
    public bool password_set { get; set; }
    public bool removal_pending { get; set; }
    public DateTime created_at { get; set; }

    /// <summary>
    /// An empty or null username falls back to the email.
    /// </summary>
    public string AccountDisplay => string.IsNullOrEmpty(username) ? email : username;
    public string JoinedDisplay => Services.TimeZoneUtil.Format(created_at, "yyyy-MM-dd");
    /// <summary>
    /// The first character is upper-cased, and an empty name gives "?".
    /// </summary>
    public string Initial => name.Length > 0 ? name[..1].ToUpper() : "?";
    public bool IsManager => role == "manager";
    public bool IsPrinting => role == "printing";
    /// <summary>
    /// This is false for the manager and printing roles only.
    /// </summary>
    public bool CanRemove => !IsManager && !IsPrinting;

    [JsonIgnore]
    public string? ShownPassword
    {
        get => _shownPassword;
        set
        {
            if (_shownPassword == value) return;
            _shownPassword = value;
            Raise(nameof(ShownPassword), nameof(PasswordDisplay), nameof(PasswordHidden), nameof(PasswordOnShow), nameof(EyeTip));
        }
    }

    [JsonIgnore]
    public bool ShownSameAsManager
    {
        get => _shownSameAsManager;
        set
        {
            if (_shownSameAsManager == value) return;
            _shownSameAsManager = value;
            // Only PasswordDisplay depends on this flag, so no other dependent property is raised.
            Raise(nameof(ShownSameAsManager), nameof(PasswordDisplay));
        }
    }

    /// <summary>
    /// Without a set password it reads "Same as yours", and a set but unrevealed one shows dots. A
    /// revealed empty text reads "Same as manager password" when ShownSameAsManager is on, or a
    /// hint to set it again when it is off. Otherwise the password itself is shown.
    /// </summary>
    public string PasswordDisplay =>
        password_set ? (ShownPassword is not null ? (ShownPassword != "" ? ShownPassword : (ShownSameAsManager ? "Same as manager password" : "Set it again with ✏ Password to see it")) : "••••••••") : "Same as yours";

    /// <summary>
    /// These two are opposites whenever password_set holds, and both are false when it does not.
    /// </summary>
    public bool PasswordHidden => password_set && ShownPassword is null;
    public bool PasswordOnShow => password_set && ShownPassword is not null;
    public string EyeTip => ShownPassword is null ? "Show password" : "Hide password";

    private string? _shownPassword;
    private bool _shownSameAsManager;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

public class StaffPassword
{
    public bool kept { get; set; }
    public bool same_as_manager { get; set; }
    public string password { get; set; } = "";
}

public class StaffCapacity
{
    public int used { get; set; }
    public int capacity { get; set; }
}

/// <summary>One login on the restaurant's account, as the Devices tab lists it.</summary>
public class LoginSession
{
    public string app_type { get; set; } = "";
    public string device_label { get; set; } = "";
    public DateTime created_at { get; set; }
    public DateTime last_seen_at { get; set; }

    /// <summary>
    /// Unknown app types pass through unchanged.
    /// </summary>
    public string AppDisplay => app_type switch
    {
        "web"     => "web",
        "windows" => "Windows desktop",
        "macos"   => "macOS desktop",
        "android" => "Android",
        "ios"     => "iPhone",
        _         => app_type,
    };

    /// <summary>
    /// A label gives "Windows desktop — Front PC", and no label gives just "Windows desktop".
    /// </summary>
    public string Describe => device_label.Length > 0 ? AppDisplay + " — " + device_label : AppDisplay;
}

public class LoginConflict
{
    public string error { get; set; } = "";
    public string code { get; set; } = "";
    public string app_type { get; set; } = "";
    public string scope { get; set; } = "";
    public int limit { get; set; }
    public List<LoginSession> existing { get; set; } = new();
}
