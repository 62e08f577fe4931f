/*
 * Defines page lifecycle callbacks and a matching state enum; IPageLifecycle adds will/did show
 * and hide hooks to the removal callback.
 */
namespace ManagerAPP
{
    public interface IPageRemoved
    {
        void DidRemove();
    }

    public interface IPageLifecycle : IPageRemoved
    {
        void WillShow();
        void DidShow();
        void WillHide();
        void DidHide();
    }

    public enum PageLifecyleState
    {
        Init,
        WillShow,
        Showing,
        WillHide,
        Hidden,
        Removed
    }
}
