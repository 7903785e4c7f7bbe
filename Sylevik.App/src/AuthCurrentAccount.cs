/*
 * Plain data holder for an account's email, paid flag and expiry text.
 */
namespace Sylevik.App
{
    internal sealed class AuthCurrentAccount
    {
        public string Email;
        public bool Paid;
        public string ExpireAt;
    }
}
