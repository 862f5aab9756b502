/*
 * Skin contract: start, stop, show or hide, approve shutdown, supply WPF resources.
 */
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
    public interface IYmSkin
    {
        void Init();
        void Shutdown();
        void SetVisible(bool bVisible);
        bool UserApprovesShutdown();
        ResourceDictionary Resources { get; }
    }
}
