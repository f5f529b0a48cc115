// Stand-in for .NET MAUI Controls (not the real ones): the pages, Shell navigation, controls, bindings, commands and
// messaging that the app uses, with the members it touches, shown as text by the stand-in phone (StandIn.Phone).
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Graphics;
using StandIn;

namespace Microsoft.Maui.Controls
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class QueryPropertyAttribute : Attribute
    {
        public QueryPropertyAttribute(string name, string queryId)
        {
            Name = name;
            QueryId = queryId;
        }

        public string Name { get; }
        public string QueryId { get; }
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    // {Binding Path, Converter, StringFormat, Mode} on one property of one element.
    public sealed class Binding
    {
        private object _source;
        private bool _applying;

        internal BindableObject Target;
        internal PropertyInfo Property;
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public string StringFormat { get; set; }
        public BindingMode Mode { get; set; }

        internal void Attach(BindableObject target, PropertyInfo property)
        {
            Target = target;
            Property = property;
            target.Bindings.Add(this);
            // Only Mode TwoWay, or Default on RefreshView.IsRefreshing, Entry.Text and
            // Switch.IsToggled, writes back to the source here, and only for a one-part Path.
            // OneTime and OneWayToSource act like OneWay, so source changes keep reaching the
            // target and nothing goes back. In MAUI, OneTime sets the target once and
            // OneWayToSource only updates the source.
            var twoWay = Mode == BindingMode.TwoWay || Mode == BindingMode.Default && (target is RefreshView && property.Name == nameof(RefreshView.IsRefreshing)
                || target is Entry && property.Name == nameof(Entry.Text) || target is Switch && property.Name == nameof(Switch.IsToggled));
            if (twoWay) target.PropertyChanged += (_, e) =>
            {
                if (!_applying && e.PropertyName == Property.Name && _source != null)
                    _source.GetType().GetProperty(Path)?.SetValue(_source, Property.GetValue(Target));
            };
            Apply();
        }

        internal void Apply()
        {
            var source = Target.BindingContext;
            if (!ReferenceEquals(source, _source))
            {
                if (_source is INotifyPropertyChanged old) old.PropertyChanged -= OnSourceChanged;
                _source = source;
                if (source is INotifyPropertyChanged now) now.PropertyChanged += OnSourceChanged;
            }
            if (source == null) return;
            object value = source;
            foreach (var part in (Path ?? ".").Split('.', StringSplitOptions.RemoveEmptyEntries))
                value = value?.GetType().GetProperty(part)?.GetValue(value);
            if (Converter != null) value = Converter.Convert(value, Property.PropertyType, null, CultureInfo.CurrentCulture);
            if (StringFormat != null) value = string.Format(CultureInfo.CurrentCulture, StringFormat, value);
            if (Property.PropertyType == typeof(string) && value != null && value is not string) value = value.ToString();
            _applying = true;
            try
            {
                Property.SetValue(Target, value);
            }
            finally
            {
                _applying = false;
            }
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != Path?.Split('.')[0]) return;
            if (Thread.CurrentThread == Phone.Ui.Thread)
                Apply();
            else
                Phone.Ui.Post(_ => Apply(), null);
        }
    }

    public class BindableObject : INotifyPropertyChanged
    {
        private object _bindingContext;
        private bool _hasBindingContext;
        internal readonly List<Binding> Bindings = new();

        public event PropertyChangedEventHandler PropertyChanged;

        public object BindingContext
        {
            get => _hasBindingContext ? _bindingContext : (this as Element)?.Parent?.BindingContext;
            set
            {
                _bindingContext = value;
                _hasBindingContext = true;
                BindingContextChanged();
            }
        }

        internal void BindingContextChanged()
        {
            foreach (var binding in Bindings.ToList()) binding.Apply();
            if (this is Element element)
                foreach (var child in element.LogicalChildren.Where(c => !c._hasBindingContext)) child.BindingContextChanged();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }

    public class Element : BindableObject
    {
        private Element _parent;

        public Element Parent
        {
            get => _parent;
            set
            {
                _parent = value;
                BindingContextChanged();
            }
        }

        internal string XName { get; set; }
        internal virtual IEnumerable<Element> LogicalChildren => [];
    }

    public class ResourceDictionary : IEnumerable
    {
        private readonly Dictionary<string, object> _values = new();

        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
        public string Source { get; set; }

        /// <summary>
        /// A key given twice replaces the earlier value in this stub, unlike MAUI, whose
        /// ResourceDictionary.Add throws an ArgumentException for a duplicate key.
        /// </summary>
        public void Add(string key, object value) => _values[key] = value;

        public bool TryGetValue(string key, out object value)
        {
            if (_values.TryGetValue(key, out value)) return true;
            foreach (var merged in MergedDictionaries)
                if (merged.TryGetValue(key, out value)) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }

    public class Setter
    {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty(nameof(Setters))]
    public class Style
    {
        public Type TargetType { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class DataTemplate
    {
        private readonly Type _type;
        internal Func<object> Load;

        public DataTemplate() { }
        public DataTemplate(Type type) { _type = type; }

        public object CreateContent() => _type != null
            ? IPlatformApplication.Current?.Services.GetService(_type) ?? Activator.CreateInstance(_type)
            : Load();
    }

    public class Command : ICommand
    {
        private readonly Action _execute;

        public Command(Action execute) { _execute = execute; }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute();
    }

    public static class MessagingCenter
    {
        private static readonly List<(string Message, Type Sender, Type Args, Action<object, object> Callback)> _subscriptions = new();

        // Delivered only to subscribers of the same message, sender type and argument type.
        private static void Deliver(string message, Type senderType, Type argsType, object sender, object args)
        {
            List<Action<object, object>> callbacks;
            lock (_subscriptions)
                callbacks = _subscriptions.Where(s => s.Message == message && s.Sender == senderType && s.Args == argsType).Select(s => s.Callback).ToList();
            foreach (var callback in callbacks) callback(sender, args);
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class =>
            Deliver(message, typeof(TSender), null, sender, null);

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class =>
            Deliver(message, typeof(TSender), typeof(TArgs), sender, args);

        /// <summary>
        /// The subscriber and source arguments are ignored here, so every matching Send reaches the
        /// callback whatever the sender instance, and only Reset removes it. MAUI limits delivery
        /// to the given source and lets a subscriber unsubscribe.
        /// </summary>
        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            lock (_subscriptions) _subscriptions.Add((message, typeof(TSender), typeof(TArgs), (s, a) => callback((TSender)s, (TArgs)a)));
        }

        internal static void Reset()
        {
            lock (_subscriptions) _subscriptions.Clear();
        }
    }

    public static class DependencyService
    {
        // Nothing in the app registers an implementation, so there is none to return.
        public static T Get<T>() where T : class => null;
    }

    public static class Routing
    {
        internal static readonly Dictionary<string, Type> Routes = new();

        public static void RegisterRoute(string route, Type type) => Routes[route] = type;
    }

    public class VisualElement : Element
    {
        private bool _isVisible = true;
        private bool _isEnabled = true;
        private double _opacity = 1;

        public bool IsVisible { get => _isVisible; set => Set(ref _isVisible, value); }
        public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }
        public double Opacity { get => _opacity; set => Set(ref _opacity, value); }
        public ResourceDictionary Resources { get; set; } = new();

        public event EventHandler Loaded;

        internal void SendLoaded() => Loaded?.Invoke(this, EventArgs.Empty);
    }

    public class GestureRecognizer : Element { }

    public class TapGestureRecognizer : GestureRecognizer
    {
        public event EventHandler Tapped;

        internal void SendTapped(View view) => Tapped?.Invoke(view, EventArgs.Empty);
    }

    public class View : VisualElement
    {
        public IList<GestureRecognizer> GestureRecognizers { get; } = new List<GestureRecognizer>();
    }

    [ContentProperty(nameof(Children))]
    public class Layout : View
    {
        private Thickness _padding;

        public IList<View> Children { get; } = new List<View>();
        public Thickness Padding { get => _padding; set => Set(ref _padding, value); }
        internal override IEnumerable<Element> LogicalChildren => Children;
    }

    public class Grid : Layout { }
    public class StackLayout : Layout { }
    public class VerticalStackLayout : Layout { }
    public class HorizontalStackLayout : Layout { }

    [ContentProperty(nameof(Content))]
    public class ContentView : View
    {
        public View Content { get; set; }
        internal override IEnumerable<Element> LogicalChildren => Content == null ? [] : [Content];
    }

    public class Frame : ContentView { }
    public class ScrollView : ContentView { }

    public class RefreshView : ContentView
    {
        private bool _isRefreshing;

        public ICommand Command { get; set; }
        public event EventHandler Refreshing;

        // Set to true, by a pull or by code, it raises Refreshing and runs its Command.
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                if (_isRefreshing == value) return;
                _isRefreshing = value;
                OnPropertyChanged();
                if (!value) return;
                Refreshing?.Invoke(this, EventArgs.Empty);
                if (Command?.CanExecute(null) == true) Command.Execute(null);
            }
        }
    }

    public class Label : View
    {
        private string _text;
        private Color _textColor;

        public string Text { get => _text; set => Set(ref _text, value); }
        public Color TextColor { get => _textColor; set => Set(ref _textColor, value); }
    }

    public class Entry : View
    {
        private string _text;

        public string Text { get => _text; set => Set(ref _text, value); }
        public string Placeholder { get; set; }
        public bool IsPassword { get; set; }
    }

    public class Button : View
    {
        private string _text;

        public string Text { get => _text; set => Set(ref _text, value); }
        public ICommand Command { get; set; }
        public event EventHandler Clicked;

        internal void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            if (Command?.CanExecute(null) == true) Command.Execute(null);
        }
    }

    public class ImageButton : View
    {
        public string Source { get; set; }
        public event EventHandler Clicked;

        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class Image : View
    {
        public string Source { get; set; }
    }

    public class BoxView : View { }

    public class ActivityIndicator : View
    {
        private bool _isRunning;

        public bool IsRunning { get => _isRunning; set => Set(ref _isRunning, value); }
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class Switch : View
    {
        private bool _isToggled;

        public event EventHandler<ToggledEventArgs> Toggled;

        public bool IsToggled
        {
            get => _isToggled;
            set
            {
                if (_isToggled == value) return;
                _isToggled = value;
                OnPropertyChanged();
                Toggled?.Invoke(this, new ToggledEventArgs(value));
            }
        }
    }

    public class CollectionView : View
    {
        private IEnumerable _itemsSource;

        public IEnumerable ItemsSource { get => _itemsSource; set => Set(ref _itemsSource, value); }
        public DataTemplate ItemTemplate { get; set; }
        public object EmptyView { get; set; }

        internal List<View> ItemViews()
        {
            var views = new List<View>();
            foreach (var item in ItemsSource?.Cast<object>().ToList() ?? [])
            {
                // Each item needs an ItemTemplate here, since a null template fails on
                // CreateContent; MAUI instead shows the item's ToString() when no template is set.
                var view = (View)ItemTemplate.CreateContent();
                view.BindingContext = item;
                view.Parent = this;
                views.Add(view);
            }
            return views;
        }
    }

    public enum WebNavigationResult { Success, Cancel, Timeout, Failure }

    public class WebNavigatingEventArgs : EventArgs
    {
        public WebNavigatingEventArgs(string url) { Url = url; }
        public string Url { get; }
        public bool Cancel { get; set; }
    }

    public class WebNavigatedEventArgs : EventArgs
    {
        public WebNavigatedEventArgs(string url, WebNavigationResult result)
        {
            Url = url;
            Result = result;
        }

        public string Url { get; }
        public WebNavigationResult Result { get; }
    }

    public class WebView : View
    {
        private string _source;

        internal string Url;
        internal List<string> Lines = new();
        internal Dictionary<string, string> Links = new();

        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<WebNavigatedEventArgs> Navigated;

        public string Source
        {
            get => _source;
            set
            {
                _source = value;
                OnPropertyChanged();
                Navigate(value);
            }
        }

        // No script runs on the stand-in's page.
        public Task<string> EvaluateJavaScriptAsync(string script) => Task.FromResult<string>(null);

        internal async void Navigate(string url)
        {
            var navigating = new WebNavigatingEventArgs(url);
            Navigating?.Invoke(this, navigating);
            if (navigating.Cancel)
            {
                Phone.Say("WEB navigation cancelled: " + url);
                return;
            }
            Url = url;
            var result = WebNavigationResult.Success;
            try
            {
                (Lines, Links) = Html.ToText(await Phone.Http.GetStringAsync(url), new Uri(url));
            }
            catch (Exception)
            {
                (Lines, Links) = (["(η σελίδα δεν φορτώθηκε)"], new());
                result = WebNavigationResult.Failure;
            }
            Navigated?.Invoke(this, new WebNavigatedEventArgs(url, result));
        }
    }

    public class Page : VisualElement
    {
        public string Title { get; set; }

        protected internal virtual void OnAppearing() { }
        protected internal virtual void OnDisappearing() { }

        internal virtual Page Shown => this;

        internal virtual void Appear()
        {
            OnAppearing();
            SendLoaded();
        }

        internal virtual void Disappear() => OnDisappearing();

        public Task DisplayAlert(string title, string message, string cancel)
        {
            Phone.Say($"ALERT {title}: {message} [{cancel}]");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The bool is whatever Phone.Ask returns, already completed, whereas in MAUI the task
        /// completes only when the user taps one of the buttons.
        /// </summary>
        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) =>
            Task.FromResult(Phone.Ask($"ALERT {title}: {message}", accept, cancel));
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        public View Content { get; set; }
        internal override IEnumerable<Element> LogicalChildren => Content == null ? [] : [Content];
    }

    public class NavigationPage : Page
    {
        private readonly List<Page> _stack = new();

        public NavigationPage(Page root)
        {
            _stack.Add(root);
            root.Parent = this;
        }

        internal override Page Shown => _stack[^1];

        internal override void Appear()
        {
            OnAppearing();
            Shown.Appear();
        }

        internal override void Disappear()
        {
            Shown.Disappear();
            OnDisappearing();
        }
    }

    public class ShellContent : Element
    {
        private Page _page;

        public string Title { get; set; }
        public string Route { get; set; }
        public DataTemplate ContentTemplate { get; set; }

        internal Page Page(Shell shell)
        {
            if (_page == null)
            {
                _page = (Page)ContentTemplate.CreateContent();
                _page.Parent = shell;
            }
            return _page;
        }
    }

    [ContentProperty(nameof(Items))]
    public class Shell : Page
    {
        private readonly List<Page> _stack = new();
        private ShellContent _current;

        public static Shell Current => Application.Current?.MainPage as Shell;
        public IList<ShellContent> Items { get; } = new List<ShellContent>();

        internal override Page Shown => _stack.Count > 0 ? _stack[^1] : (_current ??= Items.FirstOrDefault())?.Page(this);

        internal override void Appear()
        {
            OnAppearing();
            Shown?.Appear();
        }

        internal override void Disappear()
        {
            Shown?.Disappear();
            OnDisappearing();
        }

        // "///Route" switches the root content, ".." pops, a registered route is pushed with its query applied.
        public Task GoToAsync(string state)
        {
            var parts = state.Split('?', 2);
            var route = parts[0];
            // Only a bare ".." pops. MAUI also accepts relative forms such as "../route", which
            // here fall to the registered-route branch and throw as unknown.
            if (route == "..")
            {
                if (_stack.Count == 0) return Task.CompletedTask;
                Shown.Disappear();
                _stack.RemoveAt(_stack.Count - 1);
                Shown.Appear();
            }
            else if (route.StartsWith("//"))
            {
                var item = Items.FirstOrDefault(i => i.Route == route.TrimStart('/')) ?? throw new ArgumentException("unknown route " + state);
                Shown?.Disappear();
                _stack.Clear();
                _current = item;
                Shown.Appear();
            }
            else
            {
                if (!Routing.Routes.TryGetValue(route, out var type)) throw new ArgumentException("unknown route " + state);
                var page = (Page)(IPlatformApplication.Current?.Services.GetService(type) ?? Activator.CreateInstance(type));
                page.Parent = this;
                foreach (var pair in parts.Length > 1 ? parts[1].Split('&') : [])
                {
                    var kv = pair.Split('=', 2);
                    var value = Uri.UnescapeDataString(kv.Length > 1 ? kv[1] : "");
                    ApplyQuery(page, kv[0], value);
                    // Only QueryPropertyAttribute is honoured, on the page and then on its
                    // BindingContext; MAUI also calls ApplyQueryAttributes on targets that
                    // implement IQueryAttributable, which this stub does not.
                    if (page.BindingContext != null && !ReferenceEquals(page.BindingContext, page)) ApplyQuery(page.BindingContext, kv[0], value);
                }
                Shown?.Disappear();
                _stack.Add(page);
                page.Appear();
            }
            return Task.CompletedTask;
        }

        private static void ApplyQuery(object target, string queryId, string value)
        {
            foreach (var attribute in target.GetType().GetCustomAttributes<QueryPropertyAttribute>().Where(a => a.QueryId == queryId))
                target.GetType().GetProperty(attribute.Name)?.SetValue(target, value);
        }

        internal bool Back()
        {
            if (_stack.Count == 0) return false;
            GoToAsync("..");
            return true;
        }
    }

    public class Application : Element
    {
        private Page _mainPage;

        public Application() { Current = this; }

        public static Application Current { get; internal set; }
        public ResourceDictionary Resources { get; set; } = new();

        public Page MainPage
        {
            get => _mainPage;
            set
            {
                var old = _mainPage;
                _mainPage = value;
                if (value != null) value.Parent = this;
                if (!Phone.Shown) return;
                old?.Disappear();
                value?.Appear();
            }
        }
    }
}
