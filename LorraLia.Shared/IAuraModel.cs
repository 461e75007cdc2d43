using System;
using System.ComponentModel;

namespace LorraLia.Shared;

/// <summary>
/// A model built from saved settings: reading Properties saves the model, setting it loads it.
/// </summary>
public interface IAuraModel : INotifyPropertyChanged, IDisposable
{
    string Id { get; }

    IAuraProperties Properties { get; set; }
}
