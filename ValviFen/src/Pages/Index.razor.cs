/*
 * Code-behind base for the index page: it re-renders whenever the shared data model raises
 * OnUpdated and forces a full reload of the root path when the service disconnects.
 * CloseApplication hands exiting to the app lifetime manager, and Dispose removes both model
 * handlers so the model keeps no delegates to a disposed page.
 */
using System;
using ValviFen.Data;
using ValviFen.Shared;
using Microsoft.AspNetCore.Components;

namespace ValviFen.Pages
{
    public class IndexBase : ComponentBase, IDisposable
    {
        [Inject] public DataModel DataModel { get; set; }
        [Inject] public NavigationManager NavigationManager { get; set; }
        [Inject] public IAppLifetimeManager AppLifetimeManager { get; set; }

        protected override void OnInitialized()
        {
            this.DataModel.OnUpdated += OnModelUpdated;
            this.DataModel.ServiceDisconnected += OnServiceDisconnected;
        }
        
        private void OnServiceDisconnected()
        {
            this.NavigationManager.NavigateTo("/", true);
        }


        private void OnModelUpdated()
        {
            _ = InvokeAsync(() => { StateHasChanged(); });
        }
        
        protected void CloseApplication()
        {
            this.AppLifetimeManager.ExitApp();
        }
        
        public void Dispose()
        {
            this.DataModel.OnUpdated -= OnModelUpdated;
            this.DataModel.ServiceDisconnected -= OnServiceDisconnected;
        }
    }
}
