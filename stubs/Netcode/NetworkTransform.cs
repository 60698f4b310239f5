// Stand-in for Unity.Netcode.Components' NetworkTransform (Netcode for GameObjects): a plain holder; objects stay local to each process, so there is no transform to sync.
namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        // Server authority by default; an owner-driven subclass returns false.
        protected virtual bool OnIsServerAuthoritative() => true;
    }
}
