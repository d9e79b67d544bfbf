using System.Text;
using Shared.Cryptography;

namespace Shared.Client.Tokens;

public class Credentials
{
    public Credentials(string username, string password)
    {
        Username = username;
        SecurePassword = password == null ? null : new SecureBytes(Encoding.UTF8.GetBytes(password));
    }

    public string Username { get; }
    public SecureBytes SecurePassword { get; }
    public string Password => SecurePassword == null ? null : Encoding.UTF8.GetString(SecurePassword.ToArray());

    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
}
