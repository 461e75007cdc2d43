/*
 * Turns an IAuraAction coming from a binding into a command that runs the action's Execute on the
 * thread pool, so a bound control can trigger it without blocking the UI thread.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Data;
using LorraLia.Shared;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.AuraEditor.Utilities
{
    internal sealed class AuraActionToCommandWrapperConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            
            // A null source yields a null command, but any other non-action value throws instead
            // of binding silently.
            if (value is not IAuraAction convertible)
            {
                throw new ArgumentException($"Unsupported type for auto conversion - {value}, type - {value?.GetType()}");
            }
            
            // Awaiting Task.Run keeps the command's task pending until Execute finishes.
            return CommandWrapper.Create(async () => await Task.Run(convertible.Execute)); 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
