// Stand-in for Xamarin.Forms (written from the project's calls, not from Xamarin's sources):
// views (Label, Button, Image, BoxView, Entry, SearchBar, Switch, Picker), ListView, TableView, cells, gestures.
//
// For the device host (public): Button.SendClicked(); TapGestureRecognizer.SendTapped(View) (runs Command,
// Tapped, the legacy callback); ListView.NotifyRowTapped(item or index) (SelectedItem -> ItemSelected, the
// cell's Tapped, then ItemTapped) and ListView.Cells / Items (one realized cell per item, in order);
// TableView.Root and its cells; Cell.SendTapped(); setting Switch.IsToggled raises Toggled, Entry/SearchBar.Text
// raises TextChanged, Picker.SelectedIndex raises SelectedIndexChanged.
// Measure sizes: text is FontSize * 0.55 wide per character and FontSize * 1.3 high per line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class TextChangedEventArgs : EventArgs
    {
        public string OldTextValue { get; }
        public string NewTextValue { get; }
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
    }

    public class ToggledEventArgs : EventArgs
    {
        public bool Value { get; }
        public ToggledEventArgs(bool value) { Value = value; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public object Group { get; }
        public object Item { get; }
        public ItemTappedEventArgs(object group, object item) { Group = group; Item = item; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public object SelectedItem { get; }
        public SelectedItemChangedEventArgs(object selectedItem) { SelectedItem = selectedItem; }
    }

    public class TappedEventArgs : EventArgs
    {
        public object Parameter { get; }
        public TappedEventArgs(object parameter) { Parameter = parameter; }
    }

    internal static class TextSize
    {
        public static Size Of(string text, double fontSize, LineBreakMode mode, double widthConstraint)
        {
            var lines = (text ?? "").Split('\n');
            double cw = fontSize * 0.55, natural = lines.Max(l => l.Length) * cw;
            int count = 0;
            bool wraps = mode == LineBreakMode.WordWrap || mode == LineBreakMode.CharacterWrap;
            foreach (var l in lines)
                count += wraps && widthConstraint > 0 && !double.IsInfinity(widthConstraint) ? Math.Max(1, (int)Math.Ceiling(l.Length * cw / widthConstraint)) : 1;
            return new Size(Math.Min(natural, widthConstraint), count * fontSize * 1.3);
        }
    }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Label), 14.0);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Label), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Label), null);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(Label), TextAlignment.Start);
        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(Label), TextAlignment.Start);
        public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), typeof(LineBreakMode), typeof(Label), LineBreakMode.WordWrap);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
            => new SizeRequest(TextSize.Of(Text, FontSize, LineBreakMode, widthConstraint));
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Button), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Button), 14.0);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Button), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(Button), null);
        public static readonly BindableProperty ImageProperty = BindableProperty.Create(nameof(Image), typeof(FileImageSource), typeof(Button), null);
        public static readonly BindableProperty BorderRadiusProperty = BindableProperty.Create(nameof(BorderRadius), typeof(int), typeof(Button), 5);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public FileImageSource Image { get => (FileImageSource)GetValue(ImageProperty); set => SetValue(ImageProperty, value); }
        public int BorderRadius { get => (int)GetValue(BorderRadiusProperty); set => SetValue(BorderRadiusProperty, value); }

        public event EventHandler Clicked;

        /// <summary>A click (by the platform): runs the Command if it can execute, then Clicked. Nothing when disabled.</summary>
        public void SendClicked()
        {
            if (!IsEnabled) return;
            var c = Command;
            // Unlike Xamarin.Forms, where a Command that cannot execute disables the button so no
            // click gets through, here IsEnabled is not tied to CanExecute: the Command is skipped
            // but Clicked is still raised.
            if (c != null && c.CanExecute(CommandParameter)) c.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Xamarin.Forms asks the native button for its size; this stub uses a formula instead: the
        /// text's one-line width plus 32, plus 32 more when Image is set, and at least 40 high. For
        /// example, Text "OK" at FontSize 14 gives 2 × 7.7 + 32 = 47.4 wide and Max(40, 18.2 + 16)
        /// = 40 high.
        /// </summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var t = TextSize.Of(Text, FontSize, LineBreakMode.NoWrap, double.PositiveInfinity);
            double w = t.Width + (Image != null ? 32 : 0) + 32;
            return new SizeRequest(new Size(Math.Min(w, widthConstraint), Math.Max(40, t.Height + 16)));
        }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image), null);
        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    }

    public class BoxView : View
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(BoxView), Color.Default);
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public abstract class InputView : View
    {
        public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(InputView), Keyboard.Default);
        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }

        /// <summary>
        /// A fixed 200 by 44, with the 200 cut to a smaller width constraint, whatever the text,
        /// font or placeholder. Xamarin.Forms measures the native control instead.
        /// </summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
            => new SizeRequest(new Size(Math.Min(200, widthConstraint), 44));
    }

    public class Entry : InputView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Entry), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Entry)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string)o, (string)n)));
        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(Entry), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Entry), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Entry), 14.0);
        public static readonly BindableProperty IsPasswordProperty = BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(Entry), false);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(Entry), TextAlignment.Start);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }

        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class SearchBar : InputView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SearchBar), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SearchBar)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string)o, (string)n)));
        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(SearchBar), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }

        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
        public event EventHandler<ToggledEventArgs> Toggled;

        /// <summary>
        /// Always 50 by 40, ignoring both constraints, where Xamarin.Forms takes the native
        /// switch's size.
        /// </summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) => new SizeRequest(new Size(50, 40));
    }

    public class Picker : View
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
            coerceValue: (b, v) => ((Picker)b).Items.Count == 0 ? -1 : Math.Max(-1, Math.Min((int)v, ((Picker)b).Items.Count - 1)),
            propertyChanged: (b, o, n) => ((Picker)b).SelectedIndexChanged?.Invoke(b, EventArgs.Empty));

        /// <summary>
        /// Xamarin.Forms clamps SelectedIndex again when Items change; this stub does not. The
        /// coercion runs only when SelectedIndex is set, so removing items can leave SelectedIndex
        /// past the end of Items.
        /// </summary>
        public IList<string> Items { get; } = new ObservableCollection<string>();
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public event EventHandler SelectedIndexChanged;

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) => new SizeRequest(new Size(Math.Min(200, widthConstraint), 44));
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);

        readonly Action<View> callback;
        public TapGestureRecognizer() { }
        [Obsolete("Use Tapped or Command")]
        public TapGestureRecognizer(Action<View> tappedCallback) { callback = tappedCallback; }

        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public event EventHandler Tapped;

        /// <summary>A tap on the view carrying this recognizer: Command (with CommandParameter), Tapped, the callback.</summary>
        public void SendTapped(View sender)
        {
            var c = Command;
            var p = CommandParameter;
            if (c != null && c.CanExecute(p)) c.Execute(p);
            Tapped?.Invoke(sender, new TappedEventArgs(p));
            callback?.Invoke(sender);
        }
    }

    // ---------------- cells ----------------

    public abstract class Cell : Element
    {
        public const int DefaultCellHeight = 48;
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);
        public double Height { get; set; } = -1;
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public event EventHandler Tapped;

        /// <summary>A tap on the cell (by the platform or its ListView).</summary>
        public void SendTapped() { if (IsEnabled) OnTapped(); }
        protected virtual void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);

        /// <summary>The row height: the cell's Height, else the list's row height, else measured.</summary>
        internal double RowHeight(double listRowHeight, double width)
        {
            if (Height > 0) return Height;
            if (listRowHeight > 0) return listRowHeight;
            return this is ViewCell vc && vc.View != null ? Math.Max(1, vc.View.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height) : DefaultCellHeight;
        }
    }

    [ContentProperty(nameof(View))]
    public class ViewCell : Cell
    {
        View view;
        public View View
        {
            get => view;
            set { if (view == value) return; RemoveLogicalChild(view); view = value; AddLogicalChild(view); OnPropertyChanged(); }
        }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(TextCell), Color.Default);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    }

    // ---------------- ListView ----------------

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).SourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).Rebuild(true));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            propertyChanged: (b, o, n) => ((ListView)b).ItemSelected?.Invoke(b, new SelectedItemChangedEventArgs(n)));
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
        public SeparatorVisibility SeparatorVisibility { get => (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); set => SetValue(SeparatorVisibilityProperty, value); }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        List<object> items = new List<object>();
        List<Cell> cells = new List<Cell>();
        readonly object sync = new object();

        /// <summary>The items shown, in order, and the realized cell of each.</summary>
        public IReadOnlyList<object> Items { get { lock (sync) return items.ToArray(); } }
        public IReadOnlyList<Cell> Cells { get { lock (sync) return cells.ToArray(); } }

        void SourceChanged(IEnumerable old, IEnumerable now)
        {
            if (old is INotifyCollectionChanged o) o.CollectionChanged -= OnCollectionChanged;
            if (now is INotifyCollectionChanged n) n.CollectionChanged += OnCollectionChanged;
            Rebuild(false);
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild(false);

        /// <summary>Makes one cell per item, keeping the cells of items still there.</summary>
        void Rebuild(bool all)
        {
            List<object> now;
            var src = ItemsSource;
            while (true)
            {
                try { now = src == null ? new List<object>() : src.Cast<object>().ToList(); break; }
                catch (InvalidOperationException) { }
            }
            var newCells = new List<Cell>();
            lock (sync)
            {
                var reuse = new Dictionary<object, Queue<Cell>>(ReferenceEqualityComparer.Instance);
                for (int i = 0; i < items.Count && !all; i++)
                    if (items[i] != null)
                    {
                        if (!reuse.TryGetValue(items[i], out var q)) reuse[items[i]] = q = new Queue<Cell>();
                        q.Enqueue(cells[i]);
                    }
                foreach (var item in now)
                    newCells.Add(item != null && reuse.TryGetValue(item, out var q) && q.Count > 0 ? q.Dequeue() : null);
                items = now;
            }
            for (int i = 0; i < now.Count; i++)
                if (newCells[i] == null) newCells[i] = CreateCell(now[i]);
            lock (sync) cells = newCells;
            SyncLogicalChildren(newCells.Cast<Element>().ToList());
        }

        Cell CreateCell(object item)
        {
            var content = ItemTemplate?.CreateContent();
            // When the template's content is a View rather than a Cell, this stub wraps it in a
            // ViewCell, while Xamarin.Forms throws because a ListView template must create a Cell.
            // Without a template, the TextCell's Text is the item's ToString() taken once here,
            // where Xamarin.Forms binds it to the item.
            var cell = content as Cell ?? (content is View v ? new ViewCell { View = v } : new TextCell { Text = item?.ToString() });
            cell.BindingContext = item;
            return cell;
        }

        /// <summary>
        /// Empty body: nothing scrolls and nothing is raised, unlike Xamarin.Forms, which asks the
        /// platform list to bring the item into view.
        /// </summary>
        public void ScrollTo(object item, ScrollToPosition position, bool animated) { }

        /// <summary>A tap on a row: SelectedItem (ItemSelected when it changes), the cell's Tapped, then ItemTapped.</summary>
        public void NotifyRowTapped(int index)
        {
            object item;
            Cell cell;
            lock (sync)
            {
                if (index < 0 || index >= items.Count) return;
                item = items[index]; cell = cells[index];
            }
            SelectedItem = item;
            cell.SendTapped();
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item));
        }

        public void NotifyRowTapped(object item)
        {
            int i;
            lock (sync) i = items.IndexOf(item);
            NotifyRowTapped(i);
        }

        internal override void LayoutContent()
        {
            double y = 0;
            foreach (var c in Cells)
            {
                // Here a positive Cell.Height, and failing that the ViewCell's measured height,
                // decide the row even with HasUnevenRows off and RowHeight at -1. Xamarin.Forms
                // honours Cell.Height only with HasUnevenRows and otherwise gives rows the
                // platform's default height.
                double h = c.RowHeight(HasUnevenRows ? -1 : RowHeight, Width);
                if (c is ViewCell vc && vc.View != null) Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(vc.View, new Rectangle(0, y, Width, h));
                y += h;
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double w = Xamarin.Forms.Layout.Finite(widthConstraint, 200);
            double h = Cells.Sum(c => c.RowHeight(HasUnevenRows ? -1 : RowHeight, w));
            return new SizeRequest(new Size(w, Math.Min(h, heightConstraint)));
        }
    }

    // ---------------- TableView ----------------

    public abstract class TableSectionBase : BindableObject
    {
        /// <summary>
        /// A plain property here; Xamarin.Forms backs Title with a bindable TitleProperty, which
        /// this stub lacks, so Title cannot be a binding target.
        /// </summary>
        public string Title { get; set; }
    }

    public abstract class TableSectionBase<T> : TableSectionBase, IList<T>, INotifyCollectionChanged where T : BindableObject
    {
        readonly ObservableCollection<T> items = new ObservableCollection<T>();
        protected TableSectionBase() { items.CollectionChanged += (s, e) => CollectionChanged?.Invoke(this, e); }
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        public int IndexOf(T item) => items.IndexOf(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class TableSection : TableSectionBase<Cell>
    {
        public TableSection() { }
        public TableSection(string title) { Title = title; }
    }

    public sealed class TableRoot : TableSectionBase<TableSection>
    {
        public TableRoot() { }
        public TableRoot(string title) { Title = title; }
    }

    /// <summary>Sections of cells; the cells are its logical children (Parent = the table).</summary>
    public class TableView : View
    {
        TableRoot root;
        public TableView() : this(new TableRoot()) { }
        public TableView(TableRoot root) { Root = root; }

        public TableIntent Intent { get; set; } = TableIntent.Data;
        public bool HasUnevenRows { get; set; }
        public int RowHeight { get; set; } = -1;

        public TableRoot Root
        {
            get => root;
            set
            {
                if (root != null) { root.CollectionChanged -= Changed; foreach (var s in root) s.CollectionChanged -= Changed; }
                root = value ?? new TableRoot();
                root.CollectionChanged += Changed;
                foreach (var s in root) s.CollectionChanged += Changed;
                Sync();
            }
        }

        void Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender == root)
            {
                foreach (var s in e.OldItems?.Cast<TableSection>() ?? Enumerable.Empty<TableSection>()) s.CollectionChanged -= Changed;
                foreach (var s in e.NewItems?.Cast<TableSection>() ?? Enumerable.Empty<TableSection>()) s.CollectionChanged += Changed;
                if (e.Action == NotifyCollectionChangedAction.Reset) foreach (var s in root) { s.CollectionChanged -= Changed; s.CollectionChanged += Changed; }
            }
            Sync();
        }

        void Sync() => SyncLogicalChildren(root.SelectMany(s => s).Cast<Element>().ToList());

        double Row(Cell c, double w) => c.RowHeight(HasUnevenRows ? -1 : RowHeight, w);

        internal override void LayoutContent()
        {
            double y = 0;
            foreach (var c in LogicalChildren.OfType<Cell>())
            {
                double h = Row(c, Width);
                if (c is ViewCell vc && vc.View != null) Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(vc.View, new Rectangle(0, y, Width, h));
                y += h;
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double w = Xamarin.Forms.Layout.Finite(widthConstraint, 200);
            return new SizeRequest(new Size(w, Math.Min(heightConstraint, LogicalChildren.OfType<Cell>().Sum(c => Row(c, w)))));
        }
    }
}
