// Stand-in for System.Activities (WF4), the workflow runtime of the CRM host, which is neither in
// .NET 10 nor served here. It holds only what the workflow steps call and what a host needs to run
// one step: CodeActivity, its context with extensions, In/Out arguments and WorkflowInvoker.
namespace System.Activities
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>Base of every activity.</summary>
    public abstract class Activity
    {
    }

    /// <summary>An activity whose work is done by Execute.</summary>
    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    /// <summary>The context of one run: the argument values and the host's extensions.</summary>
    public sealed class CodeActivityContext
    {
        internal readonly Dictionary<Argument, object> Values = new Dictionary<Argument, object>();
        internal readonly List<object> Extensions;

        internal CodeActivityContext(List<object> extensions)
        {
            Extensions = extensions;
        }

        /// <summary>The extension of that type the host added, or null when none.</summary>
        public T GetExtension<T>() where T : class
        {
            return Extensions.OfType<T>().FirstOrDefault();
        }
    }

    /// <summary>An argument of an activity, bound to a value in each run.</summary>
    public abstract class Argument
    {
        internal abstract Type ArgumentType { get; }

        internal object GetValue(CodeActivityContext context)
        {
            object value;
            if (context.Values.TryGetValue(this, out value))
                return value;
            return ArgumentType.IsValueType ? Activator.CreateInstance(ArgumentType) : null;
        }
    }

    public sealed class InArgument<T> : Argument
    {
        internal override Type ArgumentType { get { return typeof(T); } }

        public T Get(CodeActivityContext context)
        {
            return (T)GetValue(context);
        }
    }

    public sealed class OutArgument<T> : Argument
    {
        internal override Type ArgumentType { get { return typeof(T); } }

        public void Set(CodeActivityContext context, T value)
        {
            context.Values[this] = value;
        }
    }

    /// <summary>Marks an input that must be given.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    /// <summary>Runs one activity with the given inputs and extensions and returns its outputs.</summary>
    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity activity;

        public WorkflowInvoker(Activity activity)
        {
            this.activity = activity as CodeActivity;
            if (this.activity == null)
                throw new ArgumentException("Only a CodeActivity can be run.", "activity");
        }

        public ICollection<object> Extensions { get; } = new List<object>();

        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            var context = new CodeActivityContext(Extensions.ToList());
            var outputs = new List<KeyValuePair<string, Argument>>();
            inputs = inputs ?? new Dictionary<string, object>();

            foreach (PropertyInfo property in activity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!typeof(Argument).IsAssignableFrom(property.PropertyType) || !property.PropertyType.IsGenericType)
                    continue;

                var argument = (Argument)property.GetValue(activity);
                if (argument == null)
                {
                    argument = (Argument)Activator.CreateInstance(property.PropertyType);
                    property.SetValue(activity, argument);
                }

                if (property.PropertyType.GetGenericTypeDefinition() == typeof(OutArgument<>))
                {
                    outputs.Add(new KeyValuePair<string, Argument>(property.Name, argument));
                }
                else if (inputs.ContainsKey(property.Name))
                {
                    context.Values[argument] = inputs[property.Name];
                }
                else if (property.IsDefined(typeof(RequiredArgumentAttribute)))
                {
                    throw new ArgumentException("The required input '" + property.Name + "' of " + activity.GetType().Name + " was not given.", "inputs");
                }
            }

            activity.Run(context);

            return outputs.ToDictionary(o => o.Key, o => o.Value.GetValue(context));
        }
    }
}
