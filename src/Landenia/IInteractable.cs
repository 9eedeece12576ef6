/*
 * Contract for objects that report whether they can interact and that react to hover enter and
 * exit.
 */
namespace Landenia
{
    public interface IInteractable
    {
        bool CanInteract { get; }
        void OnHoverEnter();
        void OnHoverExit();
    }
}
