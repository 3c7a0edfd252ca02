/*
 * Lays out the pages that use it inside a themed container, with a close button and a logo header
 * above the page body. The theme class is read from ThemeService at each render. OnThemeChanged
 * re-renders the layout when the service raises ThemeChanged, so a theme switch restyles the whole
 * frame, and Dispose drops that subscription. The close button goes through ExitApp to the app
 * lifetime manager.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValviFen.Shared;

public class MainLayout: LayoutComponentBase, IDisposable
{
    [Inject] public IAppLifetimeManager AppLifetimeManager { get; set; }
    [Inject] public ILogger<MainLayout> Logger { get; set; }
    [Inject] public Data.ThemeService ThemeService { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // GetThemeClass is called on every render, so the class follows the current theme without
        // being cached here.
        builder.AddAttribute(1, "class", "container-fluid h-100 " + this.ThemeService.GetThemeClass());
        builder.OpenElement(2, "main");
        builder.OpenElement(3, "article");
        builder.AddAttribute(4, "class", "justify-content-center main-body");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "close-button");
        builder.AddAttribute(7, "data-test", "mainLayout-close-button");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitApp));
        builder.AddMarkupContent(9, "<span class=\"close-icon\">&#10005;</span>");
        builder.CloseElement();

        builder.AddMarkupContent(10, "<div class=\"frame-1653 header\"><div class=\"logo-container\"><img class=\"logo-image\" data-test=\"mainLayout-logo\" src=\"./images/polystudio.svg\" alt=\"Valnenex Studio\"></div></div>");

        // Body is the routed page; it goes after the close button and header, so both appear on
        // each page using this layout.
        builder.AddContent(11, Body);

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Subscribe to theme changes
        if (ThemeService != null)
        {
            this.ThemeService.ThemeChanged += OnThemeChanged;
        }

        if (this.Logger != null && this.Logger.IsEnabled(LogLevel.Information))
        {
            this.Logger.LogInformation($"MainLayout initialized. IsDarkMode: {ThemeService?.IsDarkMode}, ThemeClass: {ThemeService?.GetThemeClass()}");
        }
    }

    private void OnThemeChanged()
    {
        if (this.Logger != null && this.Logger.IsEnabled(LogLevel.Information))
        {
            this.Logger.LogInformation($"Theme changed. New theme: {ThemeService?.GetThemeClass()}");
        }
        // The re-render is dispatched through InvokeAsync so it runs on the renderer's context
        // whatever thread raised the event; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        if (ThemeService != null)
        {
            this.ThemeService.ThemeChanged -= OnThemeChanged;
        }
    }

    public void ExitApp()
    {
        if (this.Logger != null && this.Logger.IsEnabled(LogLevel.Information))
        {
            this.Logger.LogInformation($"Dismiss button clicked, exiting app");
        }
        // With no lifetime manager the click only logs.
        this.AppLifetimeManager?.ExitApp();
    }
}
