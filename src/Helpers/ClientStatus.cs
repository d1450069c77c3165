using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;

namespace KSeFConsole.Helpers
{
    /// <summary>
    /// Login and online-session state, kept for the later commands of the same process.
    /// </summary>
    public static class ClientStatus
    {
        public static string? Nip { get; set; }
        public static string? AccessToken { get; set; }
        public static string? RefreshToken { get; set; }
        public static DateTimeOffset? AccessTokenExpiry { get; set; }
        public static DateTimeOffset? RefreshTokenExpiry { get; set; }
        public static OpenOnlineSessionResponse? OpenOnlineSessionResponse { get; set; }
        public static EncryptionData? EncryptionData { get; set; }
    }
}
