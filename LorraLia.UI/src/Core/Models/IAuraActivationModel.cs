/*
 * Declares an activation state with settable IsActive and IsPaused flags, a settable
 * WhileActivePeriod, and three observable streams named for activation, the active span and
 * deactivation.
 */
using System;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models
{
    internal interface IAuraActivationModel : IDisposableReactiveObject
    {
        bool IsActive { get; set; }

        bool IsPaused { get; set; }

        TimeSpan WhileActivePeriod { get; set; }

        IObservable<toormievba.jvrvaeqyet> WhenActivated { get; }

        IObservable<toormievba.jvrvaeqyet> WhileActive { get; }

        IObservable<toormievba.jvrvaeqyet> WhenDeactivated { get; }
    }
}
