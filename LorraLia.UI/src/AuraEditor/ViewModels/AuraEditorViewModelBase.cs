/*
 * Base for editor view models that keeps the edited IAuraProperties, copies every change into the
 * inherited model, and reports IsResolvable while the repository knows a model type for them.
 * Loading and saving both go through this one field.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Reactive.Linq;
using LorraLia.Shared;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal abstract class AuraEditorViewModelBase : LorraLia.Shared.AuraModelBase
    {
        private readonly ObservableAsPropertyHelper<bool> isResolvable;
        private IAuraProperties properties;

        protected AuraEditorViewModelBase(IAuraRepository repository)
        {
            // Switch drops the previous watch when Properties changes, so only the latest object
            // decides IsResolvable, and null maps straight to false.
            isResolvable = this.WhenAnyValue(x => x.Properties).Select(x => x == null ? Observable.Return(false) : repository.WatchModelType(x).Select(y => y != null))
                .Switch()
                .DistinctUntilChanged()
                .Do(x => { })
                .ToProperty(this, x => x.IsResolvable)
                .AddTo(Anchors);
        }

        public IAuraProperties Properties
        {
            get => properties;
            set
            {
                // Equal values return early, which skips both the change notification and the base
                // copy.
                if (Equals(properties, value))
                {
                    return;
                }

                properties = value;
                this.RaisePropertyChanged();
                base.Properties = value;
            }
        }

        protected override void LoadProperties(IAuraProperties properties)
        {
            Properties = properties;
        }

        protected override IAuraProperties SaveProperties()
        {
            return properties;
        }

        public bool IsResolvable => isResolvable.Value;

        protected static string GetExtensionWithoutDot(string source)
        {
            // Only strings containing a double slash are treated as paths, so "a//b.txt" gives
            // "txt", while any other string is returned unchanged.
            return source.Contains("//") ? Path.GetExtension(source).TrimStart('.') : source;
        }

        public override string ToString()
        {
            return $@"{nameof(IAuraModel)} {Id}, resolvedModel: {properties != null}";
        }
    }
}
