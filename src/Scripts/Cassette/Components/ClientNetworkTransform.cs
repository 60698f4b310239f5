using Unity.Netcode.Components;

namespace Operator.Shared.Components
{
    /// <summary>
    /// A network transform that its owner drives instead of the server, so the cassette the
    /// owner tosses or carries moves on everyone's screen as the owner moves it.
    /// </summary>
    public class ClientNetworkTransform : NetworkTransform
    {
        protected override bool OnIsServerAuthoritative()
        {
            return false;
        }
    }
}
