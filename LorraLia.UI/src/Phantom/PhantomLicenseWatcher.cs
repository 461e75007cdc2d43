/*
 * Holds startup in a cloned context until the application reports it is loaded and the loader API
 * holds a non-null active license, then pauses ten seconds. A separate routine tries to load every
 * file under the base directory as an assembly, logging failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading.Tasks;
using LorraLia.Loader.Shared.Api;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;
using ReactiveUI;
using Standard.Licensing;
using Unity;

namespace LorraLia.UI.Phantom
{
    internal sealed class PhantomLicenseWatcher : DisposableReactiveObjectWithLogger, IPhantomLauncher
    {
        private readonly IFactory<LoaderApi> apiFactory;
        private readonly IPhantomCloneService configProvider;
        private readonly IApplicationAccessor applicationAccessor;

        public async Task Initialize()
        {
            Log.Debug("Starting initialization...");
            
            // Only a clone may run this sequence; otherwise it throws before any waiting.
            if (!configProvider.IsClone)
            {
                throw new InvalidOperationException("Cannot be executed it in another AppDomain");
            }

            Log.Debug("Waiting for app to startup");
            // Waits without a practical timeout for IsLoaded, so the license check never starts
            // early.
            await applicationAccessor.WaitForValueAsync(x => x.IsLoaded, x => x, TimeSpan.MaxValue);

            Log.Debug("Waiting for valid license");
            // WhenAnyValue emits the current value first, so a license that is already present
            // completes this at once.
            var activeLicence = await apiFactory.Create().WhenAnyValue(x => x.ActiveLicense).Where(x => x != null).FirstOrDefaultAsync();

            Log.Debug("Starting app");
            await Task.Delay(10000);
            Log.Debug("Start done");
        }

        private async Task LoadAssembly()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            Log.Debug(() => $"Directory to search: {directory.FullName}");
            // The recursive search includes files that are not assemblies; those fail in the catch
            // below and are skipped.
            var files = directory.GetFiles("*", SearchOption.AllDirectories).Select(x => x).ToArray();
            foreach (var file in files)
            {
                try
                {
                    Log.Debug(() => $"Loading {file}");
                    var asm = Assembly.LoadFrom(file.FullName);
                    var asmName = asm.GetName();
                    Log.Debug(() => $"Loaded {file}: {asmName}");
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to load assembly {file}", ex);
                }
            }
        }
    }
}
