/*
 * Records which editor type serves each aura model type and creates models, view models and
 * editors by resolving types from the Unity container. Register checks that the editor implements
 * the editor interface closed over the model type before storing it, and CreateEditor looks the
 * editor up by the model's runtime type. Creating a model from properties uses the properties'
 * runtime type as the lookup key, falls back to a trigger, action or default view model chosen by
 * the requested base type, and then assigns the properties. Default properties are resolved once
 * per properties type and cached.
 */
using JetBrains.Annotations;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.ViewModels;
using PoeShared;
using PoeShared.Scaffolding;
using Prism.Modularity;
using Unity;
using Unity.Resolution;

namespace LorraLia.UI.Core.Services
{
    internal sealed class AuraRegistry : IAuraRegistrator, IAuraRepository
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraRegistry));

        private readonly IUnityContainer container;
        /// <summary>
        /// Filled by Register; Dictionary.Add throws ArgumentException if the same model type is
        /// registered twice.
        /// </summary>
        private readonly IDictionary<Type, Type> editorTypesByAuraModel = new Dictionary<Type, Type>();
        private readonly IDictionary<Type, Type> viewModelTypeByAuraModel = new Dictionary<Type, Type>();
        private readonly IDictionary<Type, Type> auraModelTypeByPropsType = new Dictionary<Type, Type>();
        /// <summary>
        /// Cache of default properties per concrete properties type, filled on first request.
        /// </summary>
        private readonly IDictionary<Type, IAuraProperties> defaultProperties = new Dictionary<Type, IAuraProperties>();
        private readonly ReadOnlyObservableCollection<IAuraModel> knownEntitiesKeeper;
        /// <summary>
        /// Exposed only through the read-only wrapper, which reflects every change to this
        /// collection.
        /// </summary>
        private readonly ObservableCollection<IAuraModel> knownEntities = new ObservableCollection<IAuraModel>();

        public AuraRegistry(IUnityContainer container)
        {
            this.container = container;
            knownEntitiesKeeper = new ReadOnlyObservableCollection<IAuraModel>(knownEntities);
        }

        public ReadOnlyObservableCollection<IAuraModel> KnownEntities => knownEntitiesKeeper;

        public void Register<TAuraPropertiesEditor, TAuraModel>()
            where TAuraPropertiesEditor : IAuraPropertiesEditor<TAuraModel>
            where TAuraModel : IAuraModel
        {
            var auraModelType = typeof(TAuraModel);
            var auraPropertiesEditorType = typeof(TAuraPropertiesEditor);
            Log.Debug($"Registering aura editor of {auraModelType} using {auraPropertiesEditorType}");
            // For model type M this builds IAuraPropertiesEditor<M>, so the generic constraint is
            // checked again at runtime before registration.
            var basePropertiesEditorType = typeof(IAuraPropertiesEditor<>).MakeGenericType(auraModelType);
            if (!basePropertiesEditorType.IsAssignableFrom(auraPropertiesEditorType))
            {
                throw new InvalidOperationException($"Required base type {basePropertiesEditorType} isn't assignable from registered editor type {auraPropertiesEditorType}");
            }
            
            editorTypesByAuraModel.Add(auraModelType, auraPropertiesEditorType);
        }

        public IAuraProperties ResolveDefaultProperties(IAuraProperties data)
        {
            // Proxy properties must have been turned into real properties before defaults can be
            // looked up.
            if (data is ProxyAuraProperties)
            {
                throw new InvalidOperationException($"Requested service of type {data.GetType()} for {data} - that is illegal, the ProxyAuraProperties wasn't transformed into real Props");
            }
            
            // Example: two calls with properties of the same type resolve from the container once
            // and both return the same cached instance.
            if (!defaultProperties.TryGetValue(data.GetType(), out var result))
            {
                result = (IAuraProperties)container.Resolve(data.GetType());
                defaultProperties[data.GetType()] = result;
            }
            return result;
        }

        public TAuraBaseType CreateModel<TAuraBaseType>(Type type)
            where TAuraBaseType: IAuraModel
        {
            return Create<TAuraBaseType>(type);
        }
        
        public TAuraBaseType CreateModel<TAuraBaseType>(IAuraProperties data)
            where TAuraBaseType : IAuraModel
        {
            // The public overload forwards with no resolver overrides.
            return CreateModel<TAuraBaseType>(data, Array.Empty<ResolverOverride>());
        }

        public IAuraPropertiesEditor CreateEditor(Type auraModelType)
        {
            Guard.ArgumentNotNull(auraModelType, nameof(auraModelType));
            
            // Only an exact match on the runtime type is found; a model type without its own entry
            // gets null after a warning.
            if (editorTypesByAuraModel.TryGetValue(auraModelType, out var editorType))
            {
                return Create<IAuraPropertiesEditor>(editorType);
            }

            Log.Warn($"Failed to resolve editor for model {auraModelType}, trying to find editor for base type");
            return null;
        }
        
        public IAuraPropertiesEditor CreateEditor(IAuraModel typedModel)
        {
            Guard.ArgumentNotNull(typedModel, nameof(typedModel));

            // Uses the runtime type of the model, not the type it was declared as.
            var type = typedModel.GetType();
            return CreateEditor(type);
        }
        
        private TAuraType CreateModel<TAuraType>(IAuraProperties data, params ResolverOverride[] resolverOverrides)  where TAuraType : IAuraModel
        {
            // Empty properties are rejected before any type lookup or container call.
            if (data is EmptyAuraProperties)
            {
                throw new InvalidOperationException($"Cannot create {nameof(EmptyAuraProperties)} as {typeof(TAuraType)} - empty aura is not a valid type");
            }
            
            var propsType = data.GetType();
            var viewModel = CreateModel<TAuraType>(propsType, resolverOverrides);
            // Properties are assigned after the container has built the model, so its constructor
            // runs without them.
            viewModel.Properties = data;
            return viewModel;
        }

        private TAuraType CreateModel<TAuraType>(Type type, params ResolverOverride[] resolverOverrides) where TAuraType : IAuraModel
        {
            if (!viewModelTypeByAuraModel.TryGetValue(type, out var viewModelType))
            {
                Log.Warn($"Missing model registration for data {type}, resolving to DefaultViewModel");
                // The trigger check comes first, so a requested type assignable to both trigger
                // and action falls back to TriggerViewModel.
                if (typeof(IAuraTrigger).IsAssignableFrom(typeof(TAuraType)))
                {
                    viewModelType = typeof(TriggerViewModel);
                } 
                else if (typeof(IAuraAction).IsAssignableFrom(typeof(TAuraType)))
                {
                    viewModelType = typeof(ActionViewModel);
                }
                else
                {
                    viewModelType = typeof(DefaultAuraViewModel);
                }
            }

            return Create<TAuraType>(viewModelType, resolverOverrides);
        }

        private TAuraType Create<TAuraType>(Type type, params ResolverOverride[] resolverOverrides)
        {
            // The cast throws InvalidCastException if the container returns an object that is not
            // TAuraType.
            return (TAuraType)this.container.Resolve(type, resolverOverrides);
        }

        /// <summary>
        /// Returns the first generic argument of the first generic interface on the type whose open
        /// generic definition is assignable to IAuraModel, and throws ModuleTypeLoadingException
        /// when no interface matches.
        /// </summary>
        private static Type FindGenericArgument(Type type)
        {
            var baseType = typeof(IAuraModel);
            var foundInterfaceType = type.GetInterfaces()
                .Where(x => x.IsGenericType)
                .FirstOrDefault(x => baseType.IsAssignableFrom(x.GetGenericTypeDefinition()));
            
            if (foundInterfaceType == null)
            {
                throw new ModuleTypeLoadingException($"Aura model type {type} doesn't implement interface {baseType}");
            }

            return foundInterfaceType.GetGenericArguments().First();
        }
    }
}
