namespace MibeTec.App.Win.Shared
{
    /// <summary>
    /// The current login; Api sends Jwt as the bearer token.
    /// </summary>
    public class UserLogin
    {
        public string Jwt { get; set; } = string.Empty;
    }

    /// <summary>
    /// Named by IAuthService only.
    /// </summary>
    public class UserRegister
    {
    }

    /// <summary>
    /// Named by IAuthService only.
    /// </summary>
    public class UserChangePassword
    {
    }
}
