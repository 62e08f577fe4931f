/*
 * Declares tile positions and hooks that receive the BasePage a tile is attached to or detached
 * from.
 */
using ManagerAPP.Model;

namespace ManagerAPP
{
    public enum TilePosition
    {
        Top,
        Bottom,
        Center,
    }

    public interface ITile
    {
        void TileAttached(BasePage page);
        void TileDetached(BasePage page);
    }
}
