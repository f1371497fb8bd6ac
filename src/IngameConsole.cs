using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Medusa
{
    /// <summary>
    /// Has no members, so it holds no state and does nothing.
    /// </summary>
    class IngameConsole
    {
    }
}
