// Stand-in for Xamarin.Forms: elements, pages, navigation, layouts, views and gestures.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Element
    {
        public Element Parent { get; internal set; }
        public string StyleId { get; set; }  // the x:Name given in XAML
        // stand-in only: what the phone walks to draw the screen
        public virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

        internal bool IsOnScreen
        {
            get
            {
                Element e = this;
                while (e != null && !(e is Page)) e = e.Parent;
                return e != null && e == Application.Current?.VisiblePage;
            }
        }
    }

    public class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public Color BackgroundColor { get; set; }
        public double HeightRequest { get; set; } = -1;
        public double WidthRequest { get; set; } = -1;
        /// <summary>
        /// Without layout, Width and Height stay -1 for good, where Xamarin.Forms sets them to the
        /// laid-out size once a layout pass has run.
        /// </summary>
        public double Width => -1;
        public double Height => -1;

        /// <summary>
        /// Unlike the Xamarin.Forms animation, Opacity does not pass through in-between values: it
        /// keeps its old value for the whole length and then jumps to the target.
        /// </summary>
        public async Task<bool> FadeTo(double opacity, uint length = 250)
        {
            await Task.Delay((int)length);
            Opacity = opacity;
            return true;
        }
    }

    public class View : VisualElement
    {
        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public IList<GestureRecognizer> GestureRecognizers { get; } = new List<GestureRecognizer>();
    }

    public class GestureRecognizer : Element { }

    public class TapGestureRecognizer : GestureRecognizer
    {
        public event EventHandler Tapped;
        public ICommand Command { get; set; }
        // stand-in only: a finger's tap on the view
        public void SendTapped(View view)
        {
            Tapped?.Invoke(view, EventArgs.Empty);
            if (Command != null && Command.CanExecute(null)) Command.Execute(null);
        }
    }

    public class ViewList : Collection<View>
    {
        readonly Element owner;
        public ViewList(Element owner) { this.owner = owner; }
        protected override void InsertItem(int index, View item) { item.Parent = owner; base.InsertItem(index, item); }
        protected override void RemoveItem(int index) { this[index].Parent = null; base.RemoveItem(index); }
    }

    public class Layout : View
    {
        public Thickness Padding { get; set; }
        public ViewList Children { get; }
        public Layout() { Children = CreateChildren(); }
        protected virtual ViewList CreateChildren() => new ViewList(this);
        public override IEnumerable<Element> LogicalChildren => Children;
    }

    public class StackLayout : Layout
    {
        public StackOrientation Orientation { get; set; }
    }

    public class Grid : Layout { }

    public class RelativeLayout : Layout
    {
        public class RelativeChildren : ViewList
        {
            public RelativeChildren(Element owner) : base(owner) { }
            /// <summary>
            /// All four constraints are ignored, so the view is only appended; Covered in the phone
            /// program treats later children as laid over earlier ones.
            /// </summary>
            public void Add(View view, Constraint xConstraint, Constraint yConstraint, Constraint widthConstraint, Constraint heightConstraint) => Add(view);
        }
        protected override ViewList CreateChildren() => new RelativeChildren(this);
        public new RelativeChildren Children => (RelativeChildren)base.Children;
    }

    public class ScrollView : View
    {
        View content;
        public Thickness Padding { get; set; }
        public View Content { get => content; set { content = value; value.Parent = this; } }
        public override IEnumerable<Element> LogicalChildren => content == null ? base.LogicalChildren : new[] { content };
    }

    public class Label : View
    {
        string text;
        public string Text
        {
            get => text;
            set
            {
                if (text == value) return;
                text = value;
                if (IsOnScreen) global::Android.App.PhoneScreen.Print((StyleId == null ? "" : StyleId + ": ") + value);
            }
        }
        public Color TextColor { get; set; }
        public double FontSize { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public TextAlignment XAlign { get; set; }
    }

    public class Button : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public event EventHandler Clicked;
        // stand-in only: a finger's tap on the button
        public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color Color { get; set; }
    }

    public class ImageSource
    {
        public static implicit operator ImageSource(string file) => new FileImageSource { File = file };
    }

    public class FileImageSource : ImageSource
    {
        public string File { get; set; }
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
    }

    public class Page : VisualElement
    {
        bool shown;
        public string Title { get; set; }
        public INavigation Navigation => this as NavigationPage ?? Parent as NavigationPage;

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }

        internal virtual void SendAppearing()
        {
            if (shown) return;
            shown = true;
            global::Android.App.PhoneScreen.Print("[page] " + GetType().Name);
            OnAppearing();
        }

        internal virtual void SendDisappearing()
        {
            if (!shown) return;
            shown = false;
            OnDisappearing();
        }

        public Task DisplayAlert(string title, string message, string cancel) =>
            global::Android.App.PhoneScreen.Ask(title, message, new[] { cancel });

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel) =>
            await global::Android.App.PhoneScreen.Ask(title, message, new[] { accept, cancel }) == accept;
    }

    public class ContentPage : Page
    {
        View content;
        public View Content { get => content; set { content = value; value.Parent = this; } }
        public override IEnumerable<Element> LogicalChildren => content == null ? base.LogicalChildren : new[] { content };
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page, bool animated = true);
        Task<Page> PopAsync(bool animated = true);
        Task PopToRootAsync(bool animated = true);
        void RemovePage(Page page);
    }

    public class NavigationPage : Page, INavigation
    {
        readonly List<Page> stack = new();
        public NavigationPage(Page root) { root.Parent = this; stack.Add(root); }
        public Page CurrentPage => stack[^1];
        public IReadOnlyList<Page> NavigationStack => stack.ToList();
        public override IEnumerable<Element> LogicalChildren => new[] { CurrentPage };

        public static void SetHasNavigationBar(Page page, bool value) { }  // no bar is drawn

        internal override void SendAppearing() => CurrentPage.SendAppearing();
        internal override void SendDisappearing() => CurrentPage.SendDisappearing();

        /// <summary>
        /// No animation is played and the returned task is already complete, whatever animated
        /// says; the same holds for PopAsync and PopToRootAsync.
        /// </summary>
        public Task PushAsync(Page page, bool animated = true)
        {
            var old = CurrentPage;
            page.Parent = this;
            stack.Add(page);
            page.SendAppearing();
            old.SendDisappearing();
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync(bool animated = true)
        {
            if (stack.Count < 2) return Task.FromResult<Page>(null);
            var top = CurrentPage;
            stack.Remove(top);
            top.SendDisappearing();
            CurrentPage.SendAppearing();
            return Task.FromResult(top);
        }

        public Task PopToRootAsync(bool animated = true)
        {
            if (stack.Count < 2) return Task.CompletedTask;
            var top = CurrentPage;
            stack.RemoveRange(1, stack.Count - 1);
            top.SendDisappearing();
            CurrentPage.SendAppearing();
            return Task.CompletedTask;
        }

        public void RemovePage(Page page) => stack.Remove(page);
    }
}
