/*
 * Names two ways to go on after a revoke: FreshTrial or SignIn.
 */
namespace Sylevik.Core
{
    public enum RevokeAction
    {
        FreshTrial,
        SignIn
    }
}
