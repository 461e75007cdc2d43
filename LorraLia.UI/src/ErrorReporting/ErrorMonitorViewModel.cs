/*
 * Exposes two commands for a view. The report command asks the reporting service for a dialog
 * config, sets its title and hands it to the dialog displayer. The throw command exists only in
 * debug mode and raises a test exception through the UI scheduler. The static binder is attached
 * per instance, and that attachment is released with the view model's Anchors.
 */
using System;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using Unity;

namespace LorraLia.UI.ErrorReporting
{
    internal sealed class ErrorMonitorViewModel : DisposableReactiveObject
    {
        private static readonly Binder<ErrorMonitorViewModel> Binder = new Binder<ErrorMonitorViewModel>();

        private readonly IExceptionDialogDisplayer dialogDisplayer;
        private readonly IExceptionReportingService exceptionReportingService;
        private readonly CommandWrapper reportProblemCommand;
        private readonly CommandWrapper throwExceptionCommand;

        public ErrorMonitorViewModel(IAppArguments appArguments,
            IExceptionDialogDisplayer dialogDisplayer,
            IExceptionReportingService exceptionReportingService,
            [Dependency("UiScheduler")] IScheduler uiScheduler)
        {
            this.dialogDisplayer = dialogDisplayer;
            this.exceptionReportingService = exceptionReportingService;
            this.reportProblemCommand = CommandWrapper.Create(ReportProblemCommandExecuted);
            // Outside debug mode this property is null. In debug mode the exception is not thrown
            // while the command runs: it is thrown later, inside the action queued on the UI
            // scheduler.
            this.throwExceptionCommand = appArguments.IsDebugMode ? CommandWrapper.Create(() => uiScheduler.Schedule(() => throw new ApplicationException(@"Some fatal error occured!"))) : null;
            
            Binder.Attach(this).AddTo(Anchors);
        }

        private async Task ReportProblemCommandExecuted()
        {
            // The `with` expression makes a copy of the prepared config with only Title replaced.
            // That copy is what the dialog receives.
            var config = await exceptionReportingService.PrepareConfig() with {Title = @"LorraLia"};

            dialogDisplayer.ShowDialog(config);
        }

        public CommandWrapper ReportProblemCommand => reportProblemCommand;

        public CommandWrapper ThrowExceptionCommand => throwExceptionCommand;
    }
}
