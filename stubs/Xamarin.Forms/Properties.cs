// Stand-in for Xamarin.Forms (written from the project's calls, not from Xamarin's sources):
// the property system (BindableProperty, BindableObject) and data bindings.
//
// Value priority: a local value (SetValue or a binding) > a style setter > an inherited BindingContext > the default.
// A binding reads its path (dotted names) from Binding.Source or the target's BindingContext, listens to
// INotifyPropertyChanged on every object along the path (any thread: no thread check) and converts
// (Converter + ConverterParameter, StringFormat, then to the target type: see TypeConversion).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
    public delegate object CoerceValueDelegate(BindableObject bindable, object value);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);

    public sealed class BindableProperty
    {
        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        /// <summary>
        /// Fixed to false in this stub; in Xamarin.Forms it is true for properties made with
        /// BindableProperty.CreateReadOnly.
        /// </summary>
        public bool IsReadOnly => false;
        internal bool IsAttached { get; }
        internal BindingPropertyChangedDelegate Changed;
        internal BindingPropertyChangingDelegate Changing;
        internal ValidateValueDelegate Validate;
        internal CoerceValueDelegate Coerce;
        internal CreateDefaultValueDelegate DefaultCreator;

        /// <summary>
        /// Here a default of another type is converted to the return type, and a null name or
        /// declaring type is accepted. Xamarin.Forms throws ArgumentException when a non-null
        /// default is not an instance of the return type, and ArgumentNullException for a null
        /// name, return type or declaring type.
        /// </summary>
        BindableProperty(string name, Type returnType, Type declaringType, object defaultValue, BindingMode mode, bool attached)
        {
            PropertyName = name; ReturnType = returnType; DeclaringType = declaringType; IsAttached = attached;
            DefaultBindingMode = mode == BindingMode.Default ? BindingMode.OneWay : mode;
            DefaultValue = defaultValue == null ? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null)
                : TypeConversion.To(defaultValue, returnType);
        }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, false)
            { Changed = propertyChanged, Changing = propertyChanging, Validate = validateValue, Coerce = coerceValue, DefaultCreator = defaultValueCreator };

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, true)
            { Changed = propertyChanged, Changing = propertyChanging, Validate = validateValue, Coerce = coerceValue, DefaultCreator = defaultValueCreator };

        /// <summary>Legacy generic form: the name comes from the getter expression.</summary>
        [Obsolete("Use the non-generic Create")]
        public static BindableProperty Create<TDeclarer, TPropertyType>(Expression<Func<TDeclarer, TPropertyType>> getter,
            TPropertyType defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay) where TDeclarer : BindableObject
        {
            var name = getter.Body is MemberExpression m ? m.Member.Name : throw new ArgumentException("getter must be a property access");
            return Create(name, typeof(TPropertyType), typeof(TDeclarer), defaultValue, defaultBindingMode);
        }

        static readonly Dictionary<(Type, string), BindableProperty> lookup = new Dictionary<(Type, string), BindableProperty>();

        /// <summary>The static "NameProperty" field of the type or its bases; else a property made for a plain
        /// CLR property, whose changes are written to it (so bindings also reach properties that are not bindable).</summary>
        internal static BindableProperty Find(Type type, string name, bool clrFallback = true)
        {
            lock (lookup)
            {
                if (lookup.TryGetValue((type, name), out var bp)) return bp;
                for (var t = type; t != null && bp == null; t = t.BaseType)
                    bp = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly)?.GetValue(null) as BindableProperty;
                if (bp == null && clrFallback)
                {
                    var pi = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    if (pi != null && pi.CanWrite)
                        bp = Create(name, pi.PropertyType, type, null, BindingMode.OneWay,
                            propertyChanged: (b, o, n) => pi.SetValue(b, n), defaultValueCreator: b => pi.CanRead ? pi.GetValue(b) : null);
                }
                if (bp != null) lookup[(type, name)] = bp;
                return bp;
            }
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        sealed class Slot
        {
            public object Value;
            public bool Local, Styled, Inherited;
            public BindingExpression Binding;
        }

        readonly Dictionary<BindableProperty, Slot> slots = new Dictionary<BindableProperty, Slot>();
        internal static int Generation;

        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object),
            typeof(BindableObject), null, propertyChanged: (b, o, n) => b.ContextChanged());

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => GetValue(BindingContextProperty);
            set => SetValue(BindingContextProperty, value);
        }

        Slot GetSlot(BindableProperty p, bool create)
        {
            lock (slots)
            {
                if (!slots.TryGetValue(p, out var s) && create) slots[p] = s = new Slot { Value = DefaultOf(p) };
                return s;
            }
        }

        object DefaultOf(BindableProperty p) => p.DefaultCreator != null ? p.DefaultCreator(this) : p.DefaultValue;

        public object GetValue(BindableProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            var s = GetSlot(property, property.DefaultCreator != null);
            return s != null ? s.Value : property.DefaultValue;
        }

        /// <summary>Sets a local value; a OneWay/OneTime binding on the property is removed, a TwoWay one writes back.</summary>
        public void SetValue(BindableProperty property, object value)
        {
            var s = GetSlot(property, true);
            var b = s.Binding;
            if (b != null && b.Mode != BindingMode.TwoWay && b.Mode != BindingMode.OneWayToSource) RemoveBinding(property);
            Store(property, value, ValueSource.Local);
            if (b != null && s.Binding == b) b.PushBack(GetValue(property));
        }

        public void ClearValue(BindableProperty property)
        {
            var s = GetSlot(property, false);
            if (s == null) return;
            s.Local = s.Styled = s.Inherited = false;
            Store(property, DefaultOf(property), ValueSource.Clear);
        }

        internal enum ValueSource { Local, Binding, Style, Inherited, Clear }

        internal void Store(BindableProperty property, object value, ValueSource source)
        {
            var s = GetSlot(property, true);
            if (source == ValueSource.Style && s.Local) return;
            if (source == ValueSource.Inherited && s.Local) return;
            value = TypeConversion.To(value, property.ReturnType);
            if (property.Coerce != null) value = property.Coerce(this, value);
            if (property.Validate != null && !property.Validate(this, value))
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            switch (source)
            {
                case ValueSource.Local: case ValueSource.Binding: s.Local = true; s.Styled = false; break;
                case ValueSource.Style: s.Styled = true; break;
                case ValueSource.Inherited: s.Inherited = true; break;
            }
            var old = s.Value;
            if (Equals(old, value)) return;
            property.Changing?.Invoke(this, old, value);
            s.Value = value;
            Generation++;
            OnPropertyChanged(property.PropertyName);
            property.Changed?.Invoke(this, old, value);
        }

        /// <summary>Style values: only where no local value is set; null removes a style value.</summary>
        internal void SetStyleValue(BindableProperty property, object value, bool remove)
        {
            var s = GetSlot(property, true);
            if (s.Local) return;
            // A BindingBase given as a style value is not bound here: the property gets its
            // default instead. In Xamarin.Forms a Setter whose value is a binding applies that
            // binding to the target.
            if (remove) { if (s.Styled) { s.Styled = false; Store(property, DefaultOf(property), ValueSource.Clear); } }
            else Store(property, value is BindingBase ? DefaultOf(property) : value, ValueSource.Style);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null) throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            RemoveBinding(targetProperty);
            // Only Binding is accepted here, and any other BindingBase throws
            // InvalidCastException; Xamarin.Forms also applies other kinds, such as
            // TemplateBinding.
            var expr = new BindingExpression(this, targetProperty, (Binding)binding);
            GetSlot(targetProperty, true).Binding = expr;
            expr.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            var s = GetSlot(property, false);
            if (s?.Binding == null) return;
            s.Binding.Detach();
            s.Binding = null;
        }

        internal void ApplyBindings()
        {
            List<BindingExpression> list;
            lock (slots) list = slots.Values.Where(s => s.Binding != null).Select(s => s.Binding).ToList();
            foreach (var b in list) b.Apply();
        }

        /// <summary>Gives a child the context of its parent unless it has its own.</summary>
        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            var s = bindable.GetSlot(BindingContextProperty, true);
            if (s.Local) return;
            if (ReferenceEquals(s.Value, value) && s.Inherited) return;
            bindable.Store(BindingContextProperty, value, ValueSource.Inherited);
        }

        void ContextChanged()
        {
            ApplyBindings();
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged() => BindingContextChanged?.Invoke(this, EventArgs.Empty);

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        /// <summary>
        /// These are plain settable properties in this stub. Because BindingExpression reads Mode
        /// on every use, changing it after SetBinding takes effect at the next Apply or PushBack.
        /// Xamarin.Forms throws InvalidOperationException when a binding is changed while it is
        /// applied.
        /// </summary>
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }

        public Binding() { }
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter;
            StringFormat = stringFormat; Source = source;
        }
    }

    /// <summary>One binding applied to one target property.</summary>
    internal sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly Binding binding;
        readonly List<(INotifyPropertyChanged, PropertyChangedEventHandler)> subscriptions = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        bool applied, pushing;

        public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        { this.target = target; this.property = property; this.binding = binding; }

        public BindingMode Mode => binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;

        string[] Parts => string.IsNullOrWhiteSpace(binding.Path) || binding.Path.Trim() == "." ? new string[0]
            : binding.Path.Split('.').Select(p => p.Trim()).ToArray();

        public void Detach()
        {
            lock (subscriptions)
            {
                foreach (var (src, h) in subscriptions) src.PropertyChanged -= h;
                subscriptions.Clear();
            }
        }

        static object Read(object obj, string name, out bool found)
        {
            var pi = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            found = pi != null && pi.GetIndexParameters().Length == 0;
            return found ? pi.GetValue(obj) : null;
        }

        public void Apply()
        {
            if (pushing) return;
            Detach();
            object cur = binding.Source ?? target.BindingContext;
            if (cur == null)
            {
                if (applied) { applied = false; target.Store(property, property.DefaultValue, BindableObject.ValueSource.Binding); }
                return;
            }
            var parts = Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                // A listener is added here whatever the mode, so a OneTime binding also follows
                // later source changes. In Xamarin.Forms a OneTime binding updates only when the
                // BindingContext changes.
                if (cur is INotifyPropertyChanged npc)
                {
                    var part = parts[i];
                    PropertyChangedEventHandler h = (s, e) => { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == part) Apply(); };
                    npc.PropertyChanged += h;
                    lock (subscriptions) subscriptions.Add((npc, h));
                }
                cur = Read(cur, parts[i], out var found);
                if (!found) return; // unknown property: the target keeps its value
                if (cur == null) break;
            }
            // A OneWayToSource binding writes nothing when it is applied here; the source is
            // written only later, when SetValue on the target calls PushBack. Xamarin.Forms also
            // pushes the target's current value to the source when such a binding is applied.
            if (Mode == BindingMode.OneWayToSource) return;
            object value = cur;
            if (binding.Converter != null)
                value = binding.Converter.Convert(value, property.ReturnType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            if (binding.StringFormat != null && (property.ReturnType == typeof(string) || property.ReturnType == typeof(object)))
                value = string.Format(CultureInfo.CurrentCulture, binding.StringFormat, value);
            try { target.Store(property, value, BindableObject.ValueSource.Binding); applied = true; }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        /// <summary>TwoWay: writes the target's new value back to the source property.</summary>
        public void PushBack(object value)
        {
            if (Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource) return;
            object cur = binding.Source ?? target.BindingContext;
            var parts = Parts;
            if (cur == null || parts.Length == 0) return;
            for (int i = 0; i < parts.Length - 1 && cur != null; i++) cur = Read(cur, parts[i], out _);
            var pi = cur?.GetType().GetProperty(parts[parts.Length - 1], BindingFlags.Public | BindingFlags.Instance);
            if (pi == null || !pi.CanWrite) return;
            if (binding.Converter != null)
                value = binding.Converter.ConvertBack(value, pi.PropertyType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            try
            {
                pushing = true;
                pi.SetValue(cur, TypeConversion.To(value, pi.PropertyType));
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is ArgumentException || e is OverflowException) { }
            finally { pushing = false; }
            Apply();
        }
    }

    /// <summary>Converts bound and XAML values to a target type: OnPlatform&lt;T&gt; to its value, strings through
    /// the XAML conversions, implicit operators (string to ImageSource, double to Thickness/GridLength), numbers, enums.</summary>
    internal static class TypeConversion
    {
        public static object To(object value, Type type)
        {
            if (value is IOnPlatformValue op) value = op.PlatformValue;
            if (type == null || type == typeof(object)) return value;
            var nullable = Nullable.GetUnderlyingType(type);
            if (value == null) return type.IsValueType && nullable == null ? Activator.CreateInstance(type) : null;
            if (nullable != null) type = nullable;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            if (value is string str) return Xaml.XamlValues.FromString(str, type);
            var implicitOp = FindImplicit(value.GetType(), type);
            if (implicitOp != null) return implicitOp.Invoke(null, new[] { value });
            if (type.IsEnum) return Enum.ToObject(type, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            throw new InvalidCastException($"Cannot convert {value.GetType()} to {type}");
        }

        internal static MethodInfo FindImplicit(Type from, Type to)
        {
            foreach (var t in new[] { to, from })
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if (m.Name == "op_Implicit" && m.ReturnType == to && m.GetParameters()[0].ParameterType.IsAssignableFrom(from))
                        return m;
            return null;
        }
    }
}
