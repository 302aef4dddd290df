/*
 * Picks the snatch target: the only one available, or, when both are, a roll below 5000 chooses
 * the player.
 */
namespace Lorrato.MutantEnemies.Core
{
    internal static class SnatcherRules
    {
        internal static SnatchChoice Choose(bool player, bool cart, int roll)
        {
            if (player && cart) return roll < 5000 ? SnatchChoice.Player : SnatchChoice.Cart;
            if (player) return SnatchChoice.Player;
            return cart ? SnatchChoice.Cart : SnatchChoice.None;
        }
    }
}
