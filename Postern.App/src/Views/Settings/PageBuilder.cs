using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Postern.App.Views.Settings
{
    // Gives every settings section page one consistent shape. It holds the page's scroll root,
    // the body, the title-row actions, the title and the description. Pages put their widgets
    // into Body through Add.
    public sealed class PageBuilder
    {
        /// <summary>
        /// Internal, so pages outside this assembly get a builder only from the factory that
        /// creates the controls; the builder keeps references to those controls rather than copies.
        /// </summary>
        internal PageBuilder(ScrollViewer root, StackPanel body, StackPanel actions, TextBlock title, TextBlock description)
        {
            Root = root;
            Body = body;
            Actions = actions;
            Title = title;
            Description = description;
        }

        /// <summary>
        /// Only this control should become the page's Content, so that Body scrolls.
        /// </summary>
        public ScrollViewer Root { get; }          // set as the page's Content

        public StackPanel Body { get; }            // the vertical flow of cards/sections

        public StackPanel Actions { get; }         // title-row right-side buttons (may be empty)

        public TextBlock Title { get; }

        public TextBlock Description { get; }

        // Append a card (or any element) to the page body and hand the builder back so calls
        // can be chained.
        public PageBuilder Add(UIElement e)
        {
            // Children keep insertion order, so cards appear top to bottom in the order pages call
            // Add.
            Body.Children.Add(e);
            return this;
        }
    }
}
