/*
 * Declares hiding and showing the application window.
 */
namespace ValviFen
{
    public interface IWindowVisibilityService
    {
        void HideWindow();
        void ShowWindow();
    }
}
