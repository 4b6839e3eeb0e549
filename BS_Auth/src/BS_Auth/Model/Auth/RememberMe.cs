/*
 * Declares RememberMe, which holds no state and has only a parameterless constructor.
 */
namespace BS_Auth.Model.Auth
{
    internal class RememberMe
    {
        public RememberMe() { }
    }
}
