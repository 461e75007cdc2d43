/*
 * Registers the OpenCV aura services, triggers and settings page with the dependency container;
 * RegisterTypes does all the work and OnInitialized does nothing.
 */
using System.Reactive.Disposables;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Triggers.ColorSearch;
using LorraLia.OpenCVAuras.Triggers.ImageSearch;
using LorraLia.OpenCVAuras.Triggers.TextSearch;
using WindowsClipboard = System.Windows.Clipboard;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using LorraLia.OpenCVAuras.ViewModeles;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Ioc;
using Unity;

namespace LorraLia.OpenCVAuras.Prism
{
    public sealed class OpenCvAurasModule : DisposableReactiveObject, IDynamicModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // As a singleton, the engine provider scans the tessdata folder once, so every text
            // trigger sees the same language list.
            containerRegistry.RegisterSingleton<IRecognitionEngineProvider, RecognitionEngineProvider>();
            containerRegistry.RegisterSingleton<ICaptureSourceProvider, CaptureSourceProvider>();
            // Registered as singletons so every trigger shares one controller, one set of capture
            // sources and one capture cache.
            containerRegistry.RegisterSingleton<ICaptureController, CaptureController>();
            containerRegistry.RegisterSingleton<ICachingWindowCaptureSource, CachingWindowCaptureSource>();

            // Each RegisterAura call pairs a trigger type with its editor; each editor works on a
            // trigger of that type through its Source.
            containerRegistry.RegisterAura<ColorSearchTrigger, ColorSearchTriggerEditor>();
            containerRegistry.RegisterAura<ImageSearchTrigger, ImageSearchTriggerEditor>();
            containerRegistry.RegisterAura<TextSearchTrigger, TextSearchTriggerEditor>();
            // This is a named registration on the Unity container itself, so it can sit beside
            // other ISettingsViewModel registrations under their own names.
            containerRegistry.Container.RegisterSingleton<ISettingsViewModel, OpenCvSettingsViewModel>(nameof(OpenCvSettingsViewModel));
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
