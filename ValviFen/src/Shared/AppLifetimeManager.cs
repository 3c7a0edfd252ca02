/*
 * Ends the application: ExitApp hides the window first, then calls Exit with code 0 on the
 * environment wrapper. A null visibility service skips the hide, but the app still exits.
 */
namespace ValviFen.Shared
{
    public class AppLifetimeManager : IAppLifetimeManager
    {
        private readonly IWindowVisibilityService windowVisibilityService;
        private readonly LensControlService.Utilities.Wrappers.IEnvironment environment;

        public AppLifetimeManager(IWindowVisibilityService windowVisibilityService, LensControlService.Utilities.Wrappers.IEnvironment environment)
        {
            this.windowVisibilityService = windowVisibilityService;
            this.environment = environment;
        }

        public void ExitApp()
        {
            windowVisibilityService?.HideWindow();
            environment.Exit(0);
        }
    }
}
