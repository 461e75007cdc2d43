// Stand-in for the PropertyBinder library (not served by any registry): a set of rules, each
// "target member = source expression", declared once per type and attached to each instance.
// A rule is re-evaluated whenever an object along any member chain of its expressions raises
// INotifyPropertyChanged for the member that the chain reads from it, or a chain that ends at a collection sees the collection or one of its
// items change; a null met along a chain skips the rule, unless PropagateNullValues asks for the
// default value to be assigned. A change raised while a rule is applied queues the rules it
// triggers behind those already queued, so every rule that one change triggers sees it before the
// rules that their own writes trigger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace PropertyBinder;

public class Binder<TTarget> where TTarget : class
{
    private readonly List<Action<TTarget, List<IDisposable>>> rules = new();

    public Rule<TValue> Bind<TValue>(Expression<Func<TTarget, TValue>> source)
    {
        return new Rule<TValue>(this).ElseIf(null, source);
    }

    public Rule<TValue> BindIf<TValue>(Expression<Func<TTarget, bool>> condition, Expression<Func<TTarget, TValue>> source)
    {
        return new Rule<TValue>(this).ElseIf(condition, source);
    }

    /// <summary>Evaluates every rule for the target now and then on each change of its sources.</summary>
    public IDisposable Attach(TTarget target)
    {
        var anchors = new List<IDisposable>();
        RuleQueue.Run(() => rules.ForEach(rule => rule(target, anchors)));

        return new Anchor(() => anchors.ForEach(x => x.Dispose()));
    }

    public sealed class Rule<TValue>
    {
        private readonly Binder<TTarget> owner;
        private readonly List<(Func<TTarget, bool> Condition, Func<TTarget, TValue> Value)> branches = new();
        private readonly List<LambdaExpression> sources = new();
        private bool propagateNullValues;

        internal Rule(Binder<TTarget> owner)
        {
            this.owner = owner;
        }

        public Rule<TValue> ElseIf(Expression<Func<TTarget, bool>> condition, Expression<Func<TTarget, TValue>> source)
        {
            if (condition != null)
            {
                sources.Add(condition);
            }

            sources.Add(source);
            branches.Add((condition?.Compile(), source.Compile()));
            return this;
        }

        public Rule<TValue> Else(Expression<Func<TTarget, TValue>> source) => ElseIf(null, source);

        public Rule<TValue> WithDependency<TDependency>(Expression<Func<TTarget, TDependency>> dependency)
        {
            sources.Add(dependency);
            return this;
        }

        public Rule<TValue> PropagateNullValues()
        {
            propagateNullValues = true;
            return this;
        }

        public void To(Expression<Func<TTarget, TValue>> target)
        {
            var value = Expression.Parameter(typeof(TValue));
            var assign = Expression.Lambda<Action<TTarget, TValue>>(Expression.Assign(target.Body, value), target.Parameters[0], value).Compile();
            To(assign);
        }

        public void To(Action<TTarget, TValue> assign)
        {
            var chains = sources.SelectMany(x => MemberChains(x.Body, x.Parameters[0])).ToArray();
            owner.rules.Add((target, anchors) => new Subscription(target, chains, () => Apply(target, assign)).AddTo(anchors));
        }

        private void Apply(TTarget target, Action<TTarget, TValue> assign)
        {
            TValue result;
            try
            {
                var branch = branches.FirstOrDefault(x => x.Condition == null || x.Condition(target));
                if (branch.Value == null)
                {
                    return;
                }

                result = branch.Value(target);
            }
            catch (NullReferenceException)
            {
                if (!propagateNullValues)
                {
                    return;
                }

                result = default;
            }

            assign(target, result);
        }
    }

    /// <summary>Member chains that start at the parameter, e.g. x.a.b gives [a, b].</summary>
    private static IEnumerable<MemberInfo[]> MemberChains(Expression body, ParameterExpression parameter)
    {
        var found = new List<MemberInfo[]>();
        new ChainVisitor(parameter, found).Visit(body);
        return found;
    }

    private sealed class ChainVisitor : ExpressionVisitor
    {
        private readonly ParameterExpression parameter;
        private readonly List<MemberInfo[]> found;

        public ChainVisitor(ParameterExpression parameter, List<MemberInfo[]> found)
        {
            this.parameter = parameter;
            this.found = found;
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            var chain = new List<MemberInfo>();
            Expression current = node;
            while (current is MemberExpression member)
            {
                chain.Insert(0, member.Member);
                current = member.Expression;
            }

            if (current == parameter)
            {
                found.Add(chain.ToArray());
                return node;
            }

            return base.VisitMember(node);
        }
    }

    /// <summary>Listens to every object along the chains; each change re-listens and re-applies.</summary>
    private sealed class Subscription : IDisposable
    {
        private readonly object root;
        private readonly MemberInfo[][] chains;
        private readonly Action apply;
        private readonly List<INotifyPropertyChanged> listened = new();
        private readonly List<(INotifyPropertyChanged Source, string Member)> watched = new();
        private readonly List<INotifyCollectionChanged> collections = new();
        private readonly List<INotifyPropertyChanged> items = new();
        private readonly Action refresh;
        private bool disposed;

        public Subscription(object root, MemberInfo[][] chains, Action apply)
        {
            this.root = root;
            this.chains = chains;
            this.apply = apply;
            refresh = Refresh;
            Refresh();
        }

        public Subscription AddTo(List<IDisposable> anchors)
        {
            anchors.Add(this);
            return this;
        }

        private void Refresh()
        {
            lock (listened)
            {
                if (disposed)
                {
                    return;
                }

                Unlisten();
                foreach (var chain in chains)
                {
                    var current = root;
                    foreach (var member in chain)
                    {
                        if (current == null)
                        {
                            break;
                        }

                        if (current is INotifyPropertyChanged notifying)
                        {
                            if (!listened.Contains(notifying))
                            {
                                notifying.PropertyChanged += OnPropertyChanged;
                                listened.Add(notifying);
                            }

                            watched.Add((notifying, member.Name));
                        }

                        current = ValueOf(member, current);
                    }

                    // A chain that ends at a collection is read again when the collection or any
                    // of its items changes (x.Items.Any(i => i.Flag)).
                    if (current is INotifyCollectionChanged collection && current is IEnumerable enumerable)
                    {
                        collection.CollectionChanged += OnCollectionChanged;
                        collections.Add(collection);
                        foreach (var item in enumerable.OfType<INotifyPropertyChanged>())
                        {
                            item.PropertyChanged += OnItemPropertyChanged;
                            items.Add(item);
                        }
                    }
                }
            }

            apply();
        }

        private static object ValueOf(MemberInfo member, object owner)
        {
            try
            {
                return member is PropertyInfo property ? property.GetValue(owner) : ((FieldInfo) member).GetValue(owner);
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the member that the chain reads from the sender counts: x.Folder.FullPath follows
            // the folder's FullPath, not x's own.
            bool isWatched;
            lock (listened)
            {
                isWatched = watched.Any(x => ReferenceEquals(x.Source, sender) && x.Member == e.PropertyName);
            }

            if (string.IsNullOrEmpty(e.PropertyName) || isWatched)
            {
                RuleQueue.Enqueue(refresh);
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => RuleQueue.Enqueue(refresh);

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e) => RuleQueue.Enqueue(refresh);

        private void Unlisten()
        {
            listened.ForEach(x => x.PropertyChanged -= OnPropertyChanged);
            listened.Clear();
            watched.Clear();
            collections.ForEach(x => x.CollectionChanged -= OnCollectionChanged);
            collections.Clear();
            items.ForEach(x => x.PropertyChanged -= OnItemPropertyChanged);
            items.Clear();
        }

        public void Dispose()
        {
            lock (listened)
            {
                disposed = true;
                Unlisten();
            }
        }
    }

    private sealed class Anchor : IDisposable
    {
        private readonly Action dispose;

        public Anchor(Action dispose)
        {
            this.dispose = dispose;
        }

        public void Dispose() => dispose();
    }
}

/// <summary>The rules of every binder that wait on this thread, in the order their changes came.</summary>
internal static class RuleQueue
{
    [ThreadStatic] private static Queue<Action> queued;
    [ThreadStatic] private static bool running;

    /// <summary>Runs the action now; the rules its changes trigger run after it, in turn.</summary>
    public static void Run(Action action)
    {
        if (running)
        {
            action();
            return;
        }

        running = true;
        queued ??= new Queue<Action>();
        try
        {
            action();
            while (queued.Count > 0)
            {
                queued.Dequeue()();
            }
        }
        finally
        {
            queued.Clear();
            running = false;
        }
    }

    public static void Enqueue(Action refresh)
    {
        if (!running)
        {
            Run(refresh);
        }
        else if (!queued.Contains(refresh))
        {
            queued.Enqueue(refresh);
        }
    }
}
