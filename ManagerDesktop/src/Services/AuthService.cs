using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>The signed-in user of this process.</summary>
public static class AuthService
{
    public static AuthUser? CurrentUser { get; set; }

    /// <summary>
    /// Ends the local session. ApiService.Logout builds its request, with the token, before its
    /// first await, so clearing the token right after calling it is safe.
    /// </summary>
    public static void Logout()
    {
        CurrentUser = null;
        ApiService.Token = null;
    }
}
